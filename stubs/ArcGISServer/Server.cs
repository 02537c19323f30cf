// Stand-in for ArcGIS Server, which cannot be had here: a small HTTP server on System.Net.HttpListener that
// serves the layers of a JSON data file and does the real work of generateToken, a layer's description and
// a layer's query. Start: ArcGISServer.exe <port> <data file>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace ArcGISServer
{
	/// <summary>
	/// Serves the layers of a data file on http://127.0.0.1:port/, answering on the end of the request path
	/// whatever service path comes before it.
	/// </summary>
	public class Server
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private static readonly Regex WhereRegex = new Regex(
			@"^\s*(?:1\s*=\s*1|(?<field>\w+)\s*(?<op>=|LIKE)\s*(?:'(?<text>[^']*)'|(?<number>-?\d+(?:\.\d+)?)))\s*$",
			RegexOptions.IgnoreCase);

		private JObject m_data;
		private HttpListener m_listener;
		private Dictionary<string, DateTime> m_tokens;

		public static void Main(string[] args)
		{
			new Server(File.ReadAllText(args[1])).Start(int.Parse(args[0]));
			Console.WriteLine("ArcGIS Server stand-in listening on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Makes a server of the layers and users in the JSON text of a data file.
		/// </summary>
		public Server(string data)
		{
			m_data = JObject.Parse(data);
			m_listener = new HttpListener();
			m_tokens = new Dictionary<string, DateTime>();
		}

		public void Start(int port)
		{
			m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			m_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			m_listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = m_listener.GetContext();
				}
				catch
				{
					return;
				}

				JObject answer;
				try
				{
					answer = Answer(context.Request);
				}
				catch (ServerError e)
				{
					answer = new JObject { ["error"] = new JObject { ["code"] = e.Code, ["message"] = e.Message } };
				}

				var bytes = Encoding.UTF8.GetBytes(answer.ToString());
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		private JObject Answer(HttpListenerRequest request)
		{
			var parameters = HttpUtility.ParseQueryString(request.Url.Query);
			using (var reader = new StreamReader(request.InputStream))
			{
				parameters.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
			}

			var path = request.Url.AbsolutePath.TrimEnd('/').Split('/');
			var last = path[path.Length - 1];
			if (last == "generateToken")
			{
				return GenerateToken(parameters);
			}

			CheckToken(parameters["token"]);
			if (last == "query")
			{
				return Query(Layer(path[path.Length - 2]), parameters);
			}

			var description = (JObject)Layer(last).DeepClone();
			description.Remove("features");
			return description;
		}

		private JObject GenerateToken(NameValueCollection parameters)
		{
			var user = parameters["username"] ?? "";
			if ((string)m_data["users"]?[user] != parameters["password"] || parameters["password"] == null)
			{
				throw new ServerError(400, "Unable to generate token.");
			}

			int minutes;
			if (!int.TryParse(parameters["expiration"], out minutes))
			{
				minutes = 60;
			}

			var token = Guid.NewGuid().ToString("N");
			m_tokens[token] = DateTime.UtcNow.AddMinutes(minutes);
			return new JObject
			{
				["token"] = token,
				["expires"] = (long)(m_tokens[token] - Epoch).TotalMilliseconds,
				["ssl"] = false
			};
		}

		/// <summary>
		/// Where the data file names users, every request but generateToken needs an unexpired token issued here.
		/// </summary>
		private void CheckToken(string token)
		{
			if (m_data["users"] == null || !m_data["users"].HasValues)
			{
				return;
			}
			if (string.IsNullOrEmpty(token))
			{
				throw new ServerError(499, "Token Required");
			}

			DateTime expires;
			if (!m_tokens.TryGetValue(token, out expires) || expires < DateTime.UtcNow)
			{
				throw new ServerError(498, "Invalid Token");
			}
		}

		private JToken Layer(string id)
		{
			var layer = m_data["layers"].FirstOrDefault(l => (string)l["id"] == id);
			if (layer == null)
			{
				throw new ServerError(400, "Invalid URL");
			}
			return layer;
		}

		private static JObject Query(JToken layer, NameValueCollection parameters)
		{
			var oidField = (string)layer["fields"].First(f => (string)f["type"] == "esriFieldTypeOID")["name"];
			var match = Where(parameters["where"] ?? "1=1");
			var ids = parameters["objectIds"]?.Split(',');

			var features = layer["features"].Where(f => match(f["attributes"]) &&
				(ids == null || ids.Contains((string)f["attributes"][oidField])));

			if (IsTrue(parameters["returnIdsOnly"], false))
			{
				return new JObject
				{
					["objectIdFieldName"] = oidField,
					["objectIds"] = new JArray(features.Select(f => f["attributes"][oidField]))
				};
			}

			int count = (int)layer["maxRecordCount"];
			if ((bool?)layer.SelectToken("advancedQueryCapabilities.supportsPagination") == true)
			{
				int offset, recordCount;
				int.TryParse(parameters["resultOffset"], out offset);
				int.TryParse(parameters["resultRecordCount"], out recordCount);
				features = features.Skip(offset);
				count = recordCount > 0 ? Math.Min(count, recordCount) : count;
			}

			var outFields = (parameters["outFields"] ?? "").Split(',').Select(f => f.Trim().ToLower()).ToList();
			var answer = new JArray();
			foreach (var feature in features.Take(count))
			{
				var attributes = ((JObject)feature["attributes"]).Properties()
					.Where(p => outFields.Contains("*") || outFields.Contains(p.Name.ToLower()));
				var item = new JObject { ["attributes"] = new JObject(attributes) };
				if (IsTrue(parameters["returnGeometry"], true))
				{
					item["geometry"] = feature["geometry"];
				}
				if (IsTrue(parameters["returnCentroid"], false) && feature["geometry"]?["rings"] != null)
				{
					item["centroid"] = Centroid(feature["geometry"]["rings"][0]);
				}
				answer.Add(item);
			}

			// The answer carries only objectIdFieldName and features, whereas ArcGIS Server's
			// query answer also gives fields, geometryType, spatialReference and, when more
			// records matched than were returned, exceededTransferLimit.
			return new JObject { ["objectIdFieldName"] = oidField, ["features"] = answer };
		}

		/// <summary>
		/// Makes a test of a feature's attributes from a where clause: 1=1, FIELD = 'text', FIELD = number,
		/// or FIELD LIKE 'pattern' with % for any run of characters.
		/// </summary>
		private static Func<JToken, bool> Where(string where)
		{
			// Accepts only 1=1 or one test of the form FIELD = value or FIELD LIKE 'pattern', and
			// anything else fails with error 400, whereas ArcGIS Server takes a full SQL where
			// clause with AND, OR, other comparisons and functions.
			var m = WhereRegex.Match(where);
			if (!m.Success || (m.Groups["op"].Value.ToUpper() == "LIKE" && !m.Groups["text"].Success))
			{
				throw new ServerError(400, "Unable to complete operation. Invalid where clause: " + where);
			}

			var field = m.Groups["field"].Value;
			var text = m.Groups["text"].Value;
			if (!m.Groups["field"].Success)
			{
				return attributes => true;
			}
			if (m.Groups["number"].Success)
			{
				var number = double.Parse(m.Groups["number"].Value, CultureInfo.InvariantCulture);
				return attributes => attributes[field] != null && attributes[field].Type != JTokenType.Null &&
					(double)attributes[field] == number;
			}
			if (m.Groups["op"].Value == "=")
			{
				return attributes => (string)attributes[field] == text;
			}

			// Only % acts as a wildcard here; ArcGIS Server's LIKE also takes _ for any single
			// character, which this pattern matches only as a literal underscore.
			var pattern = new Regex("^" + Regex.Escape(text).Replace("%", ".*") + "$", RegexOptions.Singleline);
			return attributes => pattern.IsMatch((string)attributes[field] ?? "");
		}

		/// <summary>
		/// The centroid of the area within a closed ring of [x, y] points.
		/// </summary>
		private static JObject Centroid(JToken ring)
		{
			double area = 0, x = 0, y = 0;
			for (int i = 0; i < ring.Count() - 1; i++)
			{
				double x0 = (double)ring[i][0], y0 = (double)ring[i][1];
				double x1 = (double)ring[i + 1][0], y1 = (double)ring[i + 1][1];
				double cross = x0 * y1 - x1 * y0;
				area += cross;
				x += (x0 + x1) * cross;
				y += (y0 + y1) * cross;
			}
			return new JObject { ["x"] = x / (3 * area), ["y"] = y / (3 * area) };
		}

		private static bool IsTrue(string value, bool defaultValue)
		{
			return value == null ? defaultValue : value.Equals("true", StringComparison.OrdinalIgnoreCase);
		}

		private class ServerError : Exception
		{
			public int Code { get; private set; }

			public ServerError(int code, string message)
				: base(message)
			{
				Code = code;
			}
		}
	}
}
