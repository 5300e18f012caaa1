/*
 * Runs HqImport's queue end to end against the test database. Queue writes a zip package into
 * ChainHq.HqImport_Path and adds a maint_queue row for it. DoWork invokes the program's private
 * DoWork and captures its console output, and the tests then check the tables, the queue row and
 * the archive folder. Dataset packages carry two rows per table, keyed 30001 and 30002, which
 * Count and DeleteRows find again; price batch and product audit packages are JSON lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CydeRex.ChainTransfer;
using CydeRex.Data.AppDb;
using CydeRex.Settings;
using CydeRex.Shared.Biz;
using CydeRex.Shared.Dal.EntityClasses;
using Dapper;
using Newtonsoft.Json;
using Xunit;

namespace CydeRex.Tests
{
	/// <summary>HqImport's queue, run behind its gate: new ConsoleApp(), then DoWork</summary>
	public class HqImportTests : IDisposable
	{
		static readonly Type HqImport = Type.GetType("CydeRex.Hq.HqImportProgram, HqImport");
		/// <summary>
		/// xUnit builds a new instance for each test, so this start-up reloads the property sets,
		/// HqImport_Path among them, before every test body and every Queue call.
		/// </summary>
		readonly ConsoleApp app = Behind.Start();

		public HqImportTests()
		{
			// Empties the queue so that DoWork handles only the rows this test adds, not rows a
			// failed earlier test left behind.
			using (var cn = Behind.Db()) cn.Execute("DELETE FROM maint_queue");
		}

		public void Dispose() => app.Dispose();

		/// <summary>puts the package in HqImport_Path and queues it, as SgHqService does</summary>
		static string Queue(string profile, string action, byte[] data, string fileName = null)
		{
			// A new GUID per call keeps packages apart in HqImport_Path and its archive. Passing
			// fileName lets a test queue the same name twice.
			fileName = fileName ?? $"{Guid.NewGuid():N}-{profile}.zip";
			// With null data no file is written and Filesize is 0, which gives a queue row whose
			// file is missing.
			if (data != null) File.WriteAllBytes(Path.Combine(ChainHq.HqImport_Path, fileName), data);
			using (var adapter = Utils.NewAdapter(ConnectionType.Normal))
				adapter.SaveEntity(new MaintQueueEntity { ProfileName = profile, ActionType = action, Filename = fileName, Filesize = data?.Length ?? 0, ReceiveTime = DateTime.Now });
			return fileName;
		}

		/// <summary>
		/// Behind.Call unwraps the reflection exception, and Log restores Console.Out in its
		/// finally. A throwing DoWork therefore yields its own exception and no log.
		/// </summary>
		internal static string DoWork() => Behind.Log(() => Behind.Call(HqImport, "DoWork"));

		static byte[] Zip(params (string Name, string Text)[] entries)
		{
			var ms = new MemoryStream();
			// leaveOpen keeps ms usable after the archive is disposed. The archive's central
			// directory is written on that dispose, so ToArray must come after the using block.
			using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
				foreach (var (name, text) in entries)
					using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
						w.Write(text);
			return ms.ToArray();
		}

		/// <summary>a store's dataset package: each table with the target's columns and two rows (keys 30001, 30002)</summary>
		internal static byte[] DatasetPackage(ConnectionType type, IEnumerable<(string DataSet, string Db)> tables)
		{
			// DataSet.WriteXml uses the data set name as the root element and each table name as
			// the element of that table's rows.
			using (var ds = new DataSet("ZippedDataset"))
			using (var cn = Behind.Db(type))
			{
				foreach (var (name, db) in tables)
				{
					var table = ds.Tables.Add(name);
					// Column names and types come from information_schema in ordinal order, so
					// each row's values line up with the target table's columns.
					var columns = cn.Query<(string Name, string Type)>("SELECT column_name, data_type FROM information_schema.columns WHERE table_name=@db ORDER BY ordinal_position", new { db }).ToList();
					foreach (var c in columns) table.Columns.Add(c.Name);
					// Each value is derived from the column type and i. For i = 1 a boolean gets
					// true, text gets T30001, a date or time type gets 2026-01-01T00:00:00, and
					// every other type gets 30001; for i = 2 the same values end in 2.
					for (int i = 1; i <= 2; i++)
						table.Rows.Add(columns.Select(c => c.Type == "boolean" ? "true" : c.Type == "text" ? $"T{30000 + i}" : c.Type.StartsWith("time") || c.Type == "date" ? $"2026-01-0{i}T00:00:00" : $"{30000 + i}").ToArray());
				}
				var xml = new StringWriter();
				ds.WriteXml(xml);
				return Zip(("ZippedDataset.xml", xml.ToString()));
			}
		}

		/// <summary>the rows of a package's (keys 30001, 30002)</summary>
		static string PackageRows(string table) => $"FROM {table} WHERE ({table}::text) ~ '^\\(T?3000(1|2),'";

		/// <summary>
		/// PackageRows renders each row as PostgreSQL row text such as (30001,T30001,t,...) and
		/// keeps rows whose first column is 30001, 30002, T30001 or T30002. Only rows that
		/// DatasetPackage made are counted or deleted.
		/// </summary>
		internal static int Count(ConnectionType type, string table)
		{
			using (var cn = Behind.Db(type)) return cn.QuerySingle<int>("SELECT count(*) " + PackageRows(table));
		}

		/// <summary>removes what an earlier run left</summary>
		internal static void DeleteRows(ConnectionType type, string table)
		{
			using (var cn = Behind.Db(type)) cn.Execute("DELETE " + PackageRows(table));
		}

		[Theory]
		[InlineData("productprice", "ProductPrice=productprice")]
		[InlineData("productstore", "ProductStore=productstore")]
		[InlineData("register4680", "Register4680=register4680")]
		[InlineData("receiveheader", "ReceiveHeader=receiveheader,ReceiveDetail=receivedetail,ReturnDetail=returndetail,Audit=audit")]
		[InlineData("productbatchheader", "ProductBatchHeader=productbatchheader,ProductBatchStore=productbatchstore,ProductBatchDetail=productbatchdetail")]
		[InlineData("price_audit_detail", "price_audit_detail=price_audit_detail")]
		[InlineData("realtime_sales_summary", "RealtimeSalesSummary=realtime_sales_summary")]
		public void DatasetPackageIsAppliedThenDeleted(string profile, string tableList)
		{
			// realtime_sales_summary is in the Dw database, so its columns are read there and its
			// rows are counted there.
			var type = profile == "realtime_sales_summary" ? ConnectionType.Dw : ConnectionType.Normal;
			// "ReceiveHeader=receiveheader,Audit=audit" becomes (ReceiveHeader, receiveheader) and
			// (Audit, audit): the data set table name paired with the database table.
			var tables = tableList.Split(',').Select(t => (t.Split('=')[0], t.Split('=')[1])).ToList();
			var package = DatasetPackage(type, tables);
			// Rows left by an earlier run are removed after the columns are read, so a count of 2
			// afterwards can only come from this package.
			tables.ForEach(t => DeleteRows(type, t.Item2));

			var file = Queue(profile, "change", package);
			var log = DoWork();
			foreach (var (_, db) in tables)
			{
				Assert.Equal(2, Count(type, db));
				Assert.Contains($"{db}: 2 rows (change)", log);
			}
			// After processing, the package is found in the archive subfolder under its own name.
			// The queue row is marked successful, with a start time no later than its stop time.
			Assert.True(File.Exists(Path.Combine(ChainHq.HqImport_Path, "archive", file)));
			using (var cn = Behind.Db())
				Assert.True(cn.QuerySingle<bool>("SELECT successful AND process_start_time <= process_stop_time FROM maint_queue WHERE filename=@file", new { file }));

			// The same package queued with action delete must remove both rows from every table in
			// it.
			Queue(profile, "delete", package);
			log = DoWork();
			foreach (var (_, db) in tables)
			{
				Assert.Equal(0, Count(type, db));
				Assert.Contains($"{db}: 2 rows (delete)", log);
			}
		}

		[Fact]
		public void FailedApplyRollsBackTheWholePackage()
		{
			var package = DatasetPackage(ConnectionType.Normal, new[] { ("ProductBatchHeader", "productbatchheader"), ("ProductBatchStore", "productbatchstore") });
			DeleteRows(ConnectionType.Normal, "productbatchheader");
			// The package's only entry is read back to text. Its element names are the lowercase
			// columns from information_schema, so the pattern below matches storeid.
			var xml = Encoding.UTF8.GetString(new ZipArchive(new MemoryStream(package)).Entries[0].Open().ReadAllBytes());
			// the stores come without their store id: the header is applied, the stores are refused
			Queue("productbatchheader", "change", Zip(("ZippedDataset.xml", System.Text.RegularExpressions.Regex.Replace(xml, @"<storeid>\d+</storeid>", ""))));
			// DoWork lets the failure out. The zero header count that follows shows that the
			// header rows from the same package were not kept.
			Assert.ThrowsAny<Exception>(() => Behind.Call(HqImport, "DoWork"));
			Assert.Equal(0, Count(ConnectionType.Normal, "productbatchheader"));
		}

		[Fact]
		public void MissingFileIsMarkedUnsuccessfulAndTheQueueGoesOn()
		{
			// A queue row without a file is logged as FILE NOT FOUND and marked unsuccessful. The
			// run goes on, and the next row, a zip with an empty audit.txt, succeeds.
			var missing = Queue("productprice", "change", null);
			var present = Queue("productaudit", "change", Zip(("audit.txt", "")));
			Assert.Contains("FILE NOT FOUND: " + Path.Combine(ChainHq.HqImport_Path, missing), DoWork());
			using (var cn = Behind.Db())
			{
				Assert.False(cn.QuerySingle<bool>("SELECT successful FROM maint_queue WHERE filename=@missing", new { missing }));
				Assert.True(cn.QuerySingle<bool>("SELECT successful FROM maint_queue WHERE filename=@present", new { present }));
			}
		}

		[Theory]
		[InlineData("productprice", "merge", "unsupported action 'merge'")]
		[InlineData("bogus", "change", "unsupported profile 'bogus'")]
		public void UnsupportedActionOrProfileEndsWithArgumentException(string profile, string action, string message)
		{
			// The package is valid, so the action or the profile alone causes the failure.
			// StartsWith allows for the parameter name that ArgumentException may add to Message.
			Queue(profile, action, DatasetPackage(ConnectionType.Normal, new[] { ("ProductPrice", "productprice") }));
			var ex = Assert.Throws<ArgumentException>(() => Behind.Call(HqImport, "DoWork"));
			Assert.StartsWith(message, ex.Message);
		}

		[Fact]
		public void PriceBatchesCreateSyncChangeAndDeleteTheHqBatch()
		{
			// onFile is expected in the seeded product table, other is inserted if absent, and
			// notOnFile is never inserted.
			string onFile = "0000000000001", other = "0000000099001", notOnFile = "0000000099999";
			using (var db = new AppDb(Behind.Db(), "test"))
				if (db.Product.Get(other) == null) db.Product.Insert(new Product { Upc = other, BrandItemDescription = "OTHER" });
			// The HQ header is looked up by description, and its id is read from pbh.BatchId
			// rather than the store's 77. A fresh description per run keeps runs apart.
			var description = "HQ TEST " + Guid.NewGuid();
			PriceBatch Batch(short[] stores, params (string Upc, decimal Price)[] details) => new PriceBatch
			{
				BatchId = 77,
				Description = description,
				BatchType = new ProductBatchType { GroupName = "Price", TypeName = "Regular" },
				Header = new ProductBatchHeader { StoreId = 1, Description = description, StartDate = new DateTime(2026, 12, 1), HqNotes = "full" },
				Stores = stores.Select(s => new ProductBatchStore { BatchId = 77, StoreId = s }).ToList(),
				DetailChanges = details.Select(d => new ProductBatchDetail { BatchId = 77, UPC = d.Upc, BatchPriceMethod = "A", BatchDealQty = 1, BatchSpecialPrice = d.Price }).ToList(),
				Audits = { new Audit { AuditType = "PriceBatch", Key1 = "77", Action = "I" }, new Audit { AuditType = "PriceBatch", Key1 = "77", Action = "U" } },
			};
			// Only the entry name's kind (full, change or delete) differs between the imports
			// below, and the outcomes show that it selects a full sync, a change or a removal.
			void Import(string kind, PriceBatch pb) => Queue("PRICEBATCH", "change", Zip(($"store1-{kind}.txt", JsonConvert.SerializeObject(pb) + "\r\n")));

			Import("full", Batch(new short[] { 1, 2 }, (onFile, 1.99m), (notOnFile, 5m)));
			// A detail whose UPC is not a product is logged and skipped, so only onFile's detail
			// is stored.
			Assert.Contains($"Upc {notOnFile} not on file, ignoring", DoWork());
			using (var db = new AppDb(Behind.Db(), "test"))
			{
				var pbh = db.ProductBatchHeader.Get(description);
				Assert.Equal(1, db.ProductBatchType.Get("Price", "Regular").ProductBatchTypeId);
				Assert.Equal(new short[] { 1, 2 }, db.ProductBatchStore.Get(pbh.BatchId).Select(s => s.StoreId).OrderBy(s => s));
				Assert.Equal(onFile, db.ProductBatchDetail.Get(pbh.BatchId).Single().UPC);
				Assert.Equal(2, db.Audit.Where("AuditType='PriceBatch' AND Key1=@key", new { key = $"{pbh.BatchId}" }).Count());

				// A second full file replaces the store list (store 2 dropped, store 3 added) and
				// the price, and leaves the audit count at 2.
				Import("full", Batch(new short[] { 1, 3 }, (onFile, 2.49m)));
				DoWork();
				Assert.Equal(new short[] { 1, 3 }, db.ProductBatchStore.Get(pbh.BatchId).Select(s => s.StoreId).OrderBy(s => s));
				Assert.Equal(2.49m, db.ProductBatchDetail.Get(pbh.BatchId, onFile).BatchSpecialPrice);
				Assert.Equal(2, db.Audit.Where("AuditType='PriceBatch' AND Key1=@key", new { key = $"{pbh.BatchId}" }).Count());

				// The change file has no stores, a new header note, a detail for other and a
				// delete for onFile. Its two audits raise the count from 2 to 4.
				var change = Batch(new short[0], (other, 3m));
				change.Header.HqNotes = "changed";
				change.DetailDeletes.Add(new ProductBatchDetail { BatchId = 77, UPC = onFile });
				Import("change", change);
				DoWork();
				Assert.Equal("changed", db.ProductBatchHeader.Get(description).HqNotes);
				Assert.Equal(other, db.ProductBatchDetail.Get(pbh.BatchId).Single().UPC);
				Assert.Equal(4, db.Audit.Where("AuditType='PriceBatch' AND Key1=@key", new { key = $"{pbh.BatchId}" }).Count());

				// Importing the same batch as a delete file removes the header and all its
				// details.
				Import("delete", change);
				DoWork();
				Assert.Null(db.ProductBatchHeader.Get(description));
				Assert.Empty(db.ProductBatchDetail.Get(pbh.BatchId));
			}
		}

		[Fact]
		public void ProductAuditsAreInsertedOnceWithNegatedIdsAndArchivedUnderANewName()
		{
			// Varies row_id between runs; for example, a TickCount of 12345678 gives 100000 +
			// 345678 = 445678.
			var id = 100000 + Environment.TickCount % 800000;
			var lines = string.Concat(new[] { id, id + 1 }.Select(i => ServiceStack.Text.JsonSerializer.SerializeToString(
				new ProductAudit { row_id = i, Upc = "0000000000001", FieldName = "Price", OldValue = "1.00", NewValue = $"{i}", ChangeTime = new DateTime(2026, 12, 1) }) + "\r\n"));
			var file = $"{Guid.NewGuid():N}-productaudit.zip";
			// The same package under the same file name is queued and processed twice.
			Queue("PRODUCTAUDIT", "change", Zip(("audits.txt", lines)), file);
			DoWork();
			Queue("PRODUCTAUDIT", "change", Zip(("audits.txt", lines)), file);
			DoWork();
			using (var db = new AppDb(Behind.Db(), "test"))
			{
				Assert.Equal($"{id}", db.ProductAudit.Get(-id).NewValue);
				// Two rows rather than four show that the second run did not insert the audits
				// again. The rows are stored under the negated ids.
				Assert.Equal(2, db.ProductAudit.Where("row_id IN (@a, @b)", new { a = -id, b = -id - 1 }).Count());
			}
			var archive = Path.Combine(ChainHq.HqImport_Path, "archive");
			Assert.True(File.Exists(Path.Combine(archive, file)));
			// The second copy is archived beside the first with ^001 before the extension, so
			// x-productaudit.zip becomes x-productaudit^001.zip.
			Assert.True(File.Exists(Path.Combine(archive, Path.GetFileNameWithoutExtension(file) + "^001.zip")));
		}
	}

	static class StreamExtensions
	{
		/// <summary>
		/// Copies the stream from its current position to the end into memory. It is used here on a
		/// zip entry stream, which is read forward only.
		/// </summary>
		public static byte[] ReadAllBytes(this Stream s)
		{
			var ms = new MemoryStream();
			s.CopyTo(ms);
			return ms.ToArray();
		}
	}
}
