using System;
using System.IO;
using System.Linq;
using ArcGISConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	public class ConnectionTests : IClassFixture<StandIn>
	{
		private StandIn m_server;

		public ConnectionTests(StandIn server)
		{
			m_server = server;
		}

		[Fact]
		public void SettingsComeFromTheConnectionStringOrTheParameters()
		{
			var tokenUrl = ";tokenurl=" + m_server.Url.Replace("/rest/services/Demo/MapServer", "/admin/");

			Assert.Equal("Towers", (string)new ArcGISConnection(m_server.ConnectionString + tokenUrl + "generateToken").Get("0?f=json")["name"]);
			Assert.Equal(499, (int)new ArcGISConnection(m_server.ConnectionString + tokenUrl + "nothing").Get("0?f=json")["error"]["code"]);
			Assert.Equal("Towers", (string)new ArcGISConnection(m_server.Url, "demo", "demo").Get("0?f=json")["name"]);

			var e = Assert.Throws<Exception>(() => new ArcGISConnection("username=demo;password=demo"));
			Assert.Equal("Required parameter \"url\" not found in the connection string.", e.Message);
		}

		[Fact]
		public void TheTokenIsSentOnGetPostAndDownload()
		{
			var connection = new ArcGISConnection(m_server.ConnectionString);
			var body = "";
			// The body is built in place through ref; it selects the one feature named Tower B and
			// asks only for its HEIGHT.
			connection.AppendParameterToPostBody(ref body, "where", "NAME = 'Tower B'");
			connection.AppendParameterToPostBody(ref body, "outFields", "HEIGHT");
			var target = Path.GetTempFileName();

			Assert.Equal("Roads", (string)connection.Get("2?f=json")["name"]);
			Assert.Equal(120, (double)connection.Post("0/query", body)["features"].Single()["attributes"]["HEIGHT"]);
			// Download writes the response to a file instead of parsing it; reading the file back
			// shows the token went with that request too.
			connection.Download("1?f=json", target);
			Assert.Equal("Parks", (string)JObject.Parse(File.ReadAllText(target))["name"]);
			File.Delete(target);

			// A url without credentials gets error 499, so the requests above succeeded only
			// through the token.
			Assert.Equal(499, (int)new ArcGISConnection("url=" + m_server.Url).Get("2?f=json")["error"]["code"]);
		}

		[Fact]
		public void TheTokenIsRenewedWithUnder30SecondsLeft()
		{
			var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

			// Expiry 40 seconds ahead counts as valid and 20 seconds ahead as not, which brackets
			// the 30-second margin.
			Assert.True(new ArcGISToken(JObject.FromObject(new { token = "t", expires = now + 40000 })).IsValid);
			Assert.False(new ArcGISToken(JObject.FromObject(new { token = "t", expires = now + 20000 })).IsValid);
		}

		[Fact]
		public void HeadersComeInNameValuePairs()
		{
			var connection = new ArcGISConnection(m_server.ConnectionString);

			Assert.Equal("Roads", (string)connection.Get("2?f=json", new[] { "X-Client", "tests" })["name"]);
			// Headers are a flat array of alternating names and values, so a single element is
			// rejected with a message that starts with the count.
			var e = Assert.Throws<Exception>(() => connection.Post("2/query", "where=1%3D1", new[] { "X-Client" }));
			Assert.StartsWith("Invalid amount of request headers (1", e.Message);
		}

		[Fact]
		public void TheDebugLogHoldsEachRequestWithSecretsMaskedAndBeginsAnewPastItsSize()
		{
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			try
			{
				var connection = new ArcGISConnection(m_server.ConnectionString + ";debug=true;debuglogdirectory=" + folder + "/log");
				connection.Get("0?f=json");
				// A one-byte limit makes the 1024-character entry overflow the first file, so the
				// next entry starts a second file holding only it.
				connection.Debugger.MaxLogFileSize = 1;
				connection.Debugger.Log(new string('x', 1024));
				connection.Debugger.Log("after");

				var files = Directory.GetFiles(folder, "*.txt", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
				var log = File.ReadAllText(files[0]);
				Assert.Equal(2, files.Length);
				// The password is masked in the logged connection string and in the token request
				// body, and the token is masked in each request url. The token itself appears
				// nowhere in the log.
				Assert.Contains("username=demo;password=***;debug=true", log);
				Assert.Contains("username=demo&password=***&", log);
				Assert.Contains("HTTP GET: " + m_server.Url + "/0?f=json&token=***", log);
				Assert.DoesNotContain(connection.TokenString, log);
				Assert.Equal("after", File.ReadAllText(files[1]).Trim());
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
