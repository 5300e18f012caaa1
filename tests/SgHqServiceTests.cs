/*
 * Tests SgHqService as a client sees it, over HTTP against the host that stubs/web.sh starts once
 * for the class through the WebHost fixture. Soap wraps a method call in a SOAP 1.1 envelope,
 * posts it to the service's .asmx endpoint and returns the method's result element; Value reads
 * one child of it by local name, and Upload builds the UploadMaintenanceBatch request. The tests
 * check the startup log and admin calls, how an upload is stored, queued and rejected, that
 * HqImport imports an uploaded package, and the security principal created by the built service
 * DLL.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using CydeRex.Settings;
using CydeRex.Shared.Biz;
using Dapper;
using Xunit;

namespace CydeRex.Tests
{
	/// <summary>SgHqService in its host (fastcgi-mono-server4 behind nginx), started by stubs/web.sh</summary>
	public sealed class WebHost : IDisposable
	{
		/// <summary>
		/// xUnit creates a class fixture once for all tests of the class and disposes it after the
		/// last one.
		/// </summary>
		public WebHost()
		{
			var (rc, output) = Behind.Run("bash", "stubs/web.sh start");
			// The script output becomes the failure message.
			Assert.True(rc == 0, output);
		}

		public void Dispose() => Behind.Run("bash", "stubs/web.sh stop");
	}

	public class SgHqServiceTests : IClassFixture<WebHost>, IDisposable
	{
		/// <summary>
		/// The base address ends in a slash, so a relative "Maint.asmx" resolves under
		/// WebServices/.
		/// </summary>
		static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8380/WebServices/") };
		readonly ConsoleApp app = Behind.Start();

		public void Dispose() => app.Dispose();

		/// <summary>a SOAP 1.1 call, as a client makes it; returns the method's result element</summary>
		static XElement Soap(string service, string method, string parameters = "")
		{
			var request = new HttpRequestMessage(HttpMethod.Post, service + ".asmx")
			{
				Content = new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
					+ $"<{method} xmlns=\"http://tempuri.org/\">{parameters}</{method}></soap:Body></soap:Envelope>", Encoding.UTF8, "text/xml"),
			};
			// SOAP 1.1 selects the operation from this quoted SOAPAction header.
			request.Headers.Add("SOAPAction", $"\"http://tempuri.org/{method}\"");
			var response = Http.Send(request);
			var text = response.Content.ReadAsStringAsync().Result;
			// The response body is the failure message, so a SOAP fault is visible.
			Assert.True(response.IsSuccessStatusCode, text);
			// Single throws when the result element is missing or repeated.
			return XDocument.Parse(text).Descendants().Single(e => e.Name.LocalName == method + "Result");
		}

		/// <summary>
		/// Returns null when no element of that name exists.
		/// </summary>
		static string Value(XElement e, string name) => e.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value;

		static XElement Upload(string sessionKey, string profile, byte[] data) => Soap("Maint", "UploadMaintenanceBatch",
			$"<maintenanceBatchUploadRequest xmlns=\"http://tempuri.org/Contract.xsd\"><SessionKey>{sessionKey}</SessionKey><ProfileName>{profile}</ProfileName>"
			+ $"<Action>change</Action><Data>{Convert.ToBase64String(data)}</Data></maintenanceBatchUploadRequest>");

		[Fact]
		public void StartsWithItsSettingsAndAnswersAdmin()
		{
			Assert.Contains("StoreId:1, InstanceType:ChainHq, StoreType:TellaNex", File.ReadAllText(Path.Combine(Behind.Repo, ".state/web/fastcgi.log")));
			var time = Soap("Admin", "GetServerTime");
			Assert.Equal("true", Value(time, "Successful"));
			Assert.True((DateTime.Now - DateTime.Parse(Value(time, "Message"), System.Globalization.CultureInfo.InvariantCulture)).Duration() < TimeSpan.FromMinutes(5));
			Assert.Equal("1", Soap("Admin", "GetStoreId").Value);
		}

		[Fact]
		public void UploadIsStoredAndQueuedOnce()
		{
			var key = $"2026.12.{Guid.NewGuid():N}";
			var data = HqImportTests.DatasetPackage(ConnectionType.Normal, new[] { ("ProductPrice", "productprice") });
			var result = Upload(key, "productprice", data);
			// Dots in the session key become underscores: "2026.12.ab" with profile productprice
			// is stored as "2026_12_ab-productprice.zip".
			var name = key.Replace(".", "_") + "-productprice";
			Assert.Equal(("true", name), (Value(result, "Successful"), Value(result, "NewRequestId")));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(ChainHq.HqImport_Path, name + ".zip")));
			using (var cn = Behind.Db())
				Assert.Equal(data.Length, cn.QuerySingle<int>("SELECT filesize FROM maint_queue WHERE filename=@f AND profile_name='productprice' AND action_type='change' AND process_start_time IS NULL", new { f = name + ".zip" }));

			result = Upload(key, "productprice", data);
			Assert.Equal("true", Value(result, "Successful"));
			// A repeated upload still reports success but says it was already uploaded.
			Assert.StartsWith("Maint batch already uploaded for  productprice, change, " + key, Value(result, "Message"));

			// A profile with path segments is rejected, and nothing is written outside the import
			// folder.
			result = Upload(key, "x/../../outside", data);
			Assert.Equal(("false", $"Invalid file name: '{key.Replace(".", "_")}-x/../../outside.zip'"), (Value(result, "Successful"), Value(result, "ErrorMessage")));
			Assert.False(File.Exists(Path.Combine(ChainHq.HqImport_Path, "../outside.zip")));

			var moved = ChainHq.HqImport_Path + ".moved";
			Directory.Move(ChainHq.HqImport_Path, moved);
			try
			{
				// A new key, so the missing folder is reported rather than the duplicate.
				result = Upload(key + "x", "productprice", data);
				Assert.Equal("false", Value(result, "Successful"));
				Assert.Equal($"Invalid directory Settings.ChainHq.HqImport_Path: '{ChainHq.HqImport_Path}'", Value(result, "ErrorMessage"));
			}
			finally
			{
				// Runs even when an assertion fails, so later tests find the import folder.
				Directory.Move(moved, ChainHq.HqImport_Path);
			}
		}

		[Fact]
		public void UploadedPackageIsImportedByHqImport()
		{
			// An empty queue means HqImport processes only this upload.
			using (var cn = Behind.Db()) cn.Execute("DELETE FROM maint_queue");
			HqImportTests.DeleteRows(ConnectionType.Normal, "productstore");
			Upload(Guid.NewGuid().ToString(), "productstore", HqImportTests.DatasetPackage(ConnectionType.Normal, new[] { ("ProductStore", "productstore") }));
			HqImportTests.DoWork();
			// The two rows come from the uploaded package, because the table was emptied first.
			Assert.Equal(2, HqImportTests.Count(ConnectionType.Normal, "productstore"));
		}

		[Fact]
		public void SecurityPrincipalIsNamedAsAsked()
		{
			var site = Assembly.LoadFrom(Path.Combine(Behind.Repo, "src/Source/Services/SgHqService/bin/SgHqService.dll"));
			IPrincipal Create(string name) => (IPrincipal)site.GetType("CydeRex.Hq.WebServices.WsUtils").GetMethod("CreateSecurityPrincipal").Invoke(null, new object[] { name });
			Assert.Equal("clerk", Create("clerk").Identity.Name);
			// An empty or null name both give the "n/a" identity.
			Assert.Equal("n/a", Create("").Identity.Name);
			Assert.Equal("n/a", Create(null).Identity.Name);
			Assert.False(Create("clerk").IsInRole("admin"));
		}
	}
}
