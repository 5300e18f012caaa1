/*
 * Drives the OblaRel console program's private steps through reflection: the type is looked up by
 * name, its static fields are set directly, and its methods are invoked by Behind.Call against an
 * AppDb opened for each test. The constructor deletes the rows of the two test UPCs, the OZ and LB
 * units and the local .dat files, and turns header listing off, so each test starts from the same
 * database and folder. A test calls CheckSettings first, copies data/swat.dat into the local path,
 * then runs ProcessLocalFiles and checks the log text and the rows written. The TellaNex settings
 * are static, so a test that changes them puts the values back.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using CydeRex.Data.AppDb;
using CydeRex.Settings;
using Dapper;
using Xunit;

namespace CydeRex.Tests
{
	/// <summary>OblaRel behind its gate: the steps of its Main after the gate, on the AppDb that Main opens</summary>
	public class OblaRelTests : IDisposable
	{
		/// <summary>
		/// Type.GetType returns null when the assembly cannot be loaded, and every reflection call
		/// below then fails.
		/// </summary>
		static readonly Type OblaRel = Type.GetType("CydeRex.OblaRel, OblaRel");
		/// <summary>
		/// The two UPCs of the test data file; their rows are deleted before each test so adds are
		/// counted as adds.
		/// </summary>
		const string A = "0490000000001", B = "0490000000002";
		/// <summary>
		/// Field initializers run in declaration order, so the app is started before the connection
		/// is opened; Dispose closes them in reverse.
		/// </summary>
		readonly ConsoleApp app = Behind.Start();
		readonly AppDb db = new AppDb(App.Instance.Connection.NewConnection("OblaRel"), "OblaRel");

		/// <summary>
		/// xUnit builds a new instance for every test, so this cleanup runs before each one.
		/// </summary>
		public OblaRelTests()
		{
			// what an earlier run left: the items of tests/data/swat.dat and the local files
			foreach (var table in new[] { "product", "productstore", "productprice", "register4680", "productsign", "supplierproduct", "multistoresupplier", "costbatchdetail", "allowancebatchdetail", "productbatchdetail" })
				db.Cn.Execute($"DELETE FROM {table} WHERE upc IN (@A, @B)", new { A, B });
			db.Cn.Execute("DELETE FROM unitofmeasure WHERE uomcode IN ('OZ', 'LB')");
			// Only .dat files at the top level are deleted; the archive subfolder is kept.
			foreach (var f in Directory.GetFiles(TellaNex.SwatLocalPath, "*.dat")) File.Delete(f);
			// The flag is static and outlives a test, so one test turning it on would leak into
			// the next.
			ListHeaders(false);
		}

		public void Dispose()
		{
			db.Dispose();
			app.Dispose();
		}

		/// <summary>
		/// Writes the private static field; the target is null because the field is static.
		/// </summary>
		static void ListHeaders(bool on) => OblaRel.GetField("_listHeaders", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, on);

		/// <summary>CheckSettings as a new run of the program makes it, with no warehouse known yet</summary>
		int CheckSettings()
		{
			((IDictionary)OblaRel.GetField("_whseSupplier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
			// Returns the number of issues that stop a run; with the seeded settings it is 0.
			return (int)Behind.Call(OblaRel, "CheckSettings", db);
		}

		/// <summary>
		/// Returns the text logged while the step runs, which the tests search for counts and
		/// messages.
		/// </summary>
		string ProcessLocalFiles() => Behind.Log(() => Behind.Call(OblaRel, "ProcessLocalFiles", db));

		static string CopyLocal(string name = "swat.dat")
		{
			var path = Path.Combine(TellaNex.SwatLocalPath, name);
			// File.Copy does not overwrite by default, so a second copy only works once the first
			// was archived out of the local path.
			File.Copy(Path.Combine(AppContext.BaseDirectory, "data/swat.dat"), path);
			return path;
		}

		[Fact]
		public void CheckSettingsCountsTheIssuesThatStopTheRun()
		{
			Assert.Equal(0, CheckSettings());
			var seed = (TellaNex.SwatLoWhseSupplierId, TellaNex.SwatLocalPath);
			TellaNex.SwatLoWhseSupplierId = "";
			TellaNex.SwatLocalPath = null;
			// An empty warehouse id and a null path each count as one issue, giving 2.
			Assert.Equal(2, CheckSettings());
			TellaNex.SwatLoWhseSupplierId = "NOSUCH";
			TellaNex.SwatLocalPath = "/nonexistent/swat";
			// Values that are set but unknown still count as 2 issues and are named in the log.
			var log = Behind.Log(() => Assert.Equal(2, CheckSettings()));
			Assert.Contains("Setting 'SwatLoWhseSupplierId' value 'NOSUCH' does not exist", log);
			Assert.Contains("'SwatLocalPath' /nonexistent/swat does not exist", log);
			(TellaNex.SwatLoWhseSupplierId, TellaNex.SwatLocalPath) = seed;
			// Blank FTP settings are only a warning: CheckSettings still returns 0 and downloading
			// is switched off.
			TellaNex.SwatFtpHost = TellaNex.SwatFtpUser = TellaNex.SwatFtpPassword = TellaNex.SwatFtpPath = " ";
			log = Behind.Log(() => Assert.Equal(0, CheckSettings()));
			Assert.Contains("Setting 'SwatFtpPath' value ' ' is invalid, execution can proceed, but new files will not be downloaded", log);
			// With downloading off, DownloadNewFiles reports 0 files.
			Assert.Equal(0, Behind.Call(OblaRel, "DownloadNewFiles"));
		}

		[Fact]
		public void ListHeadersReadsTheSectionsWithoutChangingAnything()
		{
			CheckSettings();
			var path = CopyLocal();
			ListHeaders(true);
			var log = ProcessLocalFiles();
			Assert.Contains("4 lines in section", log);
			// No adds summary appears because listing headers writes nothing.
			Assert.DoesNotContain("adds", log);
			// The file stays in the local path and the product is not created.
			Assert.Contains("not archiving swat.dat because of '-listHeaders' command-line switch", log);
			Assert.True(File.Exists(path));
			Assert.Null(db.Product.Get(A));
		}

		[Fact]
		public void EverySectionIsImportedAndTheFileArchived()
		{
			CheckSettings();
			CopyLocal();
			var log = ProcessLocalFiles();

			// PRODUCT HOST ADDITIONS: two new items cloned from the default item, one bad warehouse, one change
			Assert.Contains("4 lines in section, 2 adds, 1 changes, 0 up-to-date, 0 skipped", log);
			Assert.Contains("Invalid SWAT warehouse 'XXWHSE'", log);
			var a = db.Product.Get(A);
			Assert.Equal(("CHICKEN NOODLE SOUP 32OZ", 32m, "OZ", (short?)1), (a.BrandItemDescription, a.ProductSize, a.ProductUom, a.DepartmentId));
			Assert.Equal("OZ", db.UnitOfMeasure.Get("OZ").UOMDescription);
			Assert.Equal((2.49m, (short?)1, "A"), (db.ProductPrice.Get(A, "N", (short)1).Price, db.ProductPrice.Get(A, "N", (short)1).DealQty, db.ProductPrice.Get(A, "N", (short)1).PriceMethod));
			Assert.Equal("B", db.ProductPrice.Get(B, "N", (short)1).PriceMethod);
			Assert.Equal((short?)1, db.Product.Get(B).DepartmentId);
			Assert.True(db.ProductStore.Get(A, (short)1).FoodStamp);
			Assert.Equal("CHICKEN NOODLE SOU", db.Register4680.Get(A, (short)1).POSDescription);
			Assert.Equal("CHICKEN NOODLE SOUP FAMILY SIZE", db.ProductSign.Get(A).DisplayDescription);
			var sp = db.SupplierProduct.Get(A, "LOWHSE");
			Assert.Equal(("001234", (short)12, 19m), (sp.SupplierSku, sp.PackageSize, sp.ProductCost));
			Assert.Equal("LOWHSE", db.SupplierProduct.GetPrimary(A, 1).SupplierId);

			// MISC HOST CHANGES, HOST COST ALLOWANCE, COST HOST INCREASE (the last two with a row of an unknown warehouse, skipped)
			Assert.Contains("2 lines in section, 0 adds, 1 changes, 0 up-to-date, 1 skipped", log);
			var allowance = db.AllowanceBatchHeader.Where("Description=@d", new { d = "LOWHSE ALLOW 12/06/2026 - 12/12/2026" }).Single();
			Assert.Equal(0.50m, db.AllowanceBatchDetail.Get(allowance.BatchId, A).AllowanceAmount);
			var cost = db.CostBatchHeader.Where("Description=@d", new { d = "LOWHSE FCOST 12/06/2026" }).Single();
			Assert.Equal((17.50m, (short)12), (db.CostBatchDetail.Get(cost.BatchId, A).Cost, db.CostBatchDetail.Get(cost.BatchId, A).PackSize));
			Assert.Contains("Upc 0499999999999 not on file, skipping", log);
			// Splitting on a message that occurs n times gives n+1 pieces, so 3 pieces minus 1
			// means two rows were skipped.
			Assert.Equal(2, log.Split("Invalid SWAT warehouse 'XXWHSE', skipping").Length - 1);

			// RETAIL HOST DECREASE (with its multi-price slot and a price that does not parse), TRP HOST, BOV HOST AD, WEEKLY HOST AD
			Assert.Contains("Invalid PriceAmt: ABC", log);
			var retail = db.ProductBatchHeader.Get("0001 LOWHSE RETAIL 12/06/26");
			Assert.NotNull(retail.ReleasedTime);
			Assert.Equal((2.29m, (short?)3), (db.ProductBatchDetail.Get(retail.BatchId, A).BatchSpecialPrice, db.ProductBatchDetail.Get(retail.BatchId, A).BatchMultiPriceGroup));
			Assert.Equal("B", db.ProductBatchDetail.Get(retail.BatchId, B).BatchPriceMethod);
			Assert.Equal(1.99m, db.ProductBatchDetail.Get(db.ProductBatchHeader.Get("0001 LOWHSE TRP 12/06/26-12/12/26").BatchId, A).BatchSpecialPrice);
			Assert.Equal(1.89m, db.ProductBatchDetail.Get(db.ProductBatchHeader.Get("0001 LOWHSE BOV 12/06/26-12/12/26").BatchId, A).BatchSpecialPrice);
			var weekly = db.ProductBatchHeader.Get("0001 LOWHSE WEEKLY AD 12/06/26-12/12/26");
			Assert.Equal(((short?)2, 3.00m), (db.ProductBatchDetail.Get(weekly.BatchId, A).BatchDealQty, db.ProductBatchDetail.Get(weekly.BatchId, A).BatchSpecialPrice));
			Assert.Equal(2, weekly.ProductBatchTypeId);
			Assert.Single(db.ProductBatchStore.Get(weekly.BatchId));

			// the unknown section is skipped, the data dictionary quietly; the file is archived, the next one under a new name
			Assert.Contains("SKIPPING: BatchType:HM, OriginDate:2026340, Dest Identifier:HQ, Desription:0000000SOMETHING NEW", log);
			// Joins only the lines containing ERR, so the data dictionary section may be logged
			// but never as an error.
			Assert.DoesNotContain("DATA DICTIONARY", log.Split('\n').Where(l => l.Contains("ERR")).Aggregate("", (x, y) => x + y));
			Assert.True(File.Exists(Path.Combine(TellaNex.SwatLocalPath, "archive", "swat.dat")));
			CopyLocal();
			// On the second run both items already match, so they are counted up to date.
			Assert.Contains("0 adds, 0 changes, 2 up-to-date", ProcessLocalFiles());
			// archive/swat.dat already exists, so the second file is archived with a -001 suffix.
			Assert.True(File.Exists(Path.Combine(TellaNex.SwatLocalPath, "archive", "swat-001.dat")));
		}

		[Fact]
		public void NewFilesAreDownloadedBySftpAndMovedToTheHostArchive()
		{
			// The remote folder is a local path that the SFTP server serves, so the test can place
			// and check files directly.
			var remote = Path.Combine(TellaNex.SwatFtpPath, $"swat{Guid.NewGuid():N}.dat");
			File.Copy(Path.Combine(AppContext.BaseDirectory, "data/swat.dat"), remote);
			var time = new DateTime(2026, 12, 6, 21, 30, 0);
			File.SetLastWriteTime(remote, time);
			// The local name is the remote name plus its write time: swatX.dat written 2026-12-06
			// 21:30:00 becomes swatX_20261206_213000.dat.
			var localName = $"{Path.GetFileNameWithoutExtension(remote)}_20261206_213000.dat";

			// a server whose host key is not the one in the settings is not trusted
			var fingerprint = TellaNex.SwatFtpHostKeyFingerprint;
			// A fingerprint in the expected format but for a different key, so the connection is
			// refused.
			TellaNex.SwatFtpHostKeyFingerprint = "ssh-ed25519 255 " + new string('A', 43) + "=";
			Assert.ThrowsAny<Exception>(() => Behind.Call(OblaRel, "DownloadNewFiles"));
			// The failed connection leaves the remote file in place.
			Assert.True(File.Exists(remote));
			// Restored before the real download so the test can go on.
			TellaNex.SwatFtpHostKeyFingerprint = fingerprint;

			Assert.Equal(1, Behind.Call(OblaRel, "DownloadNewFiles"));
			var local = Path.Combine(TellaNex.SwatLocalPath, localName);
			// The remote copy is moved to the archiv folder under the same local name, and its
			// content matches.
			Assert.Equal(File.ReadAllText(Path.Combine(TellaNex.SwatFtpPath, "archiv", localName)), File.ReadAllText(local));
			// The download keeps the remote write time.
			Assert.Equal(time, File.GetLastWriteTime(local));
			Assert.False(File.Exists(remote));
		}
	}
}
