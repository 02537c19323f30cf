/*
 * Reads features from one ArcGIS layer and hands them to the M-Files data source interface as
 * rows. PrepareForDataRetrieval parses a semicolon-separated statement into layer id, fields,
 * filter, limit and type rules. GetAvailableColumns fetches the layer description, caches it, and
 * fills the FieldCollection with ordinals. SetColumnsToRetrieve has to come next, because GetItems
 * and the FieldCollection iterate the chosen ordinals. GetItems then posts to the layer's query
 * endpoint in blocks, either by lists of object ids or by offset pages, and yields each feature as
 * a data item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MFiles.Server.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ArcGISConnector;

namespace ArcGISDataSource
{
	public class ArcGISDataSourceConnection: IDataSourceConnection
	{
		/// <summary>
		/// Filter that matches every feature; it is used when the statement has no WHERE part.
		/// </summary>
		private string WHERE_CONDITION = "1=1";

		private ArcGISConnection m_connection;

		/// <summary>
		/// Fields in ordinal order. GetAvailableColumns fills them and GetItems reads them, so
		/// GetAvailableColumns must run before GetItems.
		/// </summary>
		private FieldCollection m_fields;
		/// <summary>
		/// Null means every field the layer reports.
		/// </summary>
		private string[] m_requestedColumns;
		/// <summary>
		/// Maps a layer field name, matched with exact case, to a .NET type name that is later
		/// resolved with Type.GetType.
		/// </summary>
		private Dictionary<string, string> m_columnConversionRules;
		private int m_layerId;
		/// <summary>
		/// Zero, the default, means no limit in the paged branch of GetItems.
		/// </summary>
		private int m_itemMaxCount;
		private string m_whereCondition;
		private bool m_includeGeometry;
		private bool m_hasAttachments;
		/// <summary>
		/// Layer description JSON. It is fetched once and shared by GetAvailableColumns and
		/// GetItems.
		/// </summary>
		private JObject m_jsonLayer;

		public ArcGISDataSourceConnection(string connectionString)
		{
			// This setting is process-wide, so it affects every later request in the process, not
			// only this connection.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls |
				SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			m_connection = new ArcGISConnection(connectionString);

			m_fields = new FieldCollection();

			m_columnConversionRules = new Dictionary<string, string>();
			m_includeGeometry = true;
			m_whereCondition = WHERE_CONDITION;
		}

		/// <summary>
		/// Sets the source and destination select statements for the next data retrieval
		/// </summary>
		/// <param name="selectStatement">
		///    - semicolon-separated parameters
		/// </param>
		public void PrepareForDataRetrieval(string selectStatement)
		{
			// example: 14;Name,Ordning;Namn LIKE 'A%'
			// params:
			// 1) layer ID
			// 2) comma-separated list of fields or * (all fields)
			// 3) optional WHERE condition
			// 4) optional maximum number of items
			// 5) optional comma-separated column type conversions (field>type)

			string[] parts = selectStatement.Split(';');

			// The statement needs at least two parts. A non-numeric id throws here, and a missing
			// field list throws when it is indexed.
			m_layerId = int.Parse(parts[0]);

			if (parts[1] == "*")
			{
				m_requestedColumns = null;
			}
			else
			{
				m_requestedColumns = ParseCommaSeparatedList(parts[1]);
			}

			// Empty parts keep their defaults. For example, "14;*;;500" keeps the filter 1=1 and
			// sets the limit to 500.
			if (parts.Length > 2)
				if (!string.IsNullOrEmpty(parts[2]))
					m_whereCondition = parts[2];

			// If the text is not a number, TryParse stores 0, which means no limit.
			if (parts.Length > 3)
				if (!string.IsNullOrEmpty(parts[3]))
					int.TryParse(parts[3], out m_itemMaxCount);

			if (parts.Length > 4)
				if (!string.IsNullOrEmpty(parts[4]))
				{
					var conversionRules = ParseCommaSeparatedList(parts[4]);

					foreach (string rule in conversionRules)
					{
						var ruleParts = rule.Split('>');
						if (ruleParts.Length > 1)
						{
							// Rules without '>' are ignored. A repeated field name throws, because
							// Dictionary.Add rejects duplicate keys. Example rule:
							// "Datum>System.DateTime".
							m_columnConversionRules.Add(ruleParts[0], ruleParts[1]);
						}
					}
				}

			// Flags are matched as whole parts anywhere in the statement, e.g.
			// "14;*;;;;nogeometry".
			if (parts.Contains("nogeometry")){
				m_includeGeometry = false;
			}

			if (parts.Contains("anycertificate")){
				// The callback is process-wide, so it applies to all later HTTPS requests.
				System.Net.ServicePointManager.ServerCertificateValidationCallback = AcceptAnyCertificate;
			}
		}

		/// <summary>
		/// Gets metadata about the data source columns
		/// </summary>
		/// <returns>The metadata</returns>
		public IEnumerable<ColumnDefinition> GetAvailableColumns()
		{
			// The resource path is relative to the connection's base address, e.g. "14?f=json".
			string url = m_layerId.ToString() + "?f=json";

			if (m_jsonLayer == null)
			{
				m_jsonLayer = m_connection.Get(url);
			}

			try
			{
				// A missing or non-boolean key leaves the value false.
				m_hasAttachments = m_jsonLayer["hasAttachments"].Value<bool>();
			}
			catch {
				m_hasAttachments = false;
			}

			IEnumerable<JToken> fields = m_jsonLayer?["fields"]?.Children();

			if (fields != null)
			{
				if (m_requestedColumns != null)
				{
					// Output order follows the requested list, and unknown names are skipped. The
					// name match ignores case, but the conversion rule lookup uses the layer's
					// exact spelling.
					foreach (string s in m_requestedColumns)
					{
						foreach (JToken f in fields)
						{
							if (f["name"].Value<string>().ToLower() == s.ToLower())
							{
								if (m_columnConversionRules.ContainsKey(f["name"].Value<string>())){
									m_fields.Add(new Field(f, m_columnConversionRules[f["name"].Value<string>()]));
								} else {
									m_fields.Add(new Field(f));
								}

								break;
							}
						}
					}
				}
				else
				{
					foreach (JToken f in fields)
					{
						if (m_columnConversionRules.ContainsKey(f["name"].Value<string>())){
							m_fields.Add(new Field(f, m_columnConversionRules[f["name"].Value<string>()]));
						} else {
							m_fields.Add(new Field(f));
						}
					}
				}
			}

			// Synthetic columns go after the layer fields and are filled from geometry or layer
			// JSON, not from attributes. With two layer fields, the ordinals are 0 and 1, then
			// Geometry.x 2, Geometry.y 3 and Layer.name 4.
			if (m_includeGeometry) {
				m_fields.Add(new Field("Geometry.x", "System.Double"));
				m_fields.Add(new Field("Geometry.y", "System.Double"));
			}

			m_fields.Add(new Field("Layer.name", "System.String"));

			return m_fields.GetAsColumnDefinitions();
		}

		/// <summary>
		/// Sets the columns whose values to retrieve
		/// </summary>
		/// <param name="columnOrdinals">Ordinals (ids) of the columns whose values to retrieve</param>
		/// <remarks>
		/// This method should only be used to optimize retrievals by e.g. not including columns that are unnecessary from indexing service's point of view.
		/// The features-based connection's implementation can ignore this call and always retrieve all columns.
		/// </remarks>
		public void SetColumnsToRetrieve(int[] columnOrdinals)
		{
			// The chosen ordinals set both the outFields request list and the values each item
			// carries.
			m_fields.SetColumnOrdinals(columnOrdinals);
		}

		/// <summary>
		/// Retrieving a single item is not supported
		/// </summary>
		public bool CanGetOneItem()
		{
			return false;
		}

		public DataItem GetOneItem(int columnOrdinalExtID, string externalID)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the "rows" of the data source one at a time
		/// </summary>
		/// <returns>Rows one at a time as soon as they are available</returns>
		public IEnumerable<DataItem> GetItems()
		{
			// This is an iterator: no request is sent until enumeration starts, and each block is
			// fetched only as the caller consumes items.
			string url = "";

			if (m_jsonLayer == null)
			{
				url = m_layerId.ToString() + "?&f=json";
				m_jsonLayer = m_connection.Get(url);
			}

			bool supportsCentroid = false;
			int maxRecordCount = 0;
			bool supportsPagination = false;

			// Missing capability keys leave the defaults: no centroid, maxRecordCount 0 and no
			// pagination. A failure on an earlier key also skips the later ones.
			try
			{
				supportsCentroid = m_jsonLayer["advancedQueryCapabilities"]["supportsReturningGeometryCentroid"].Value<bool>();
				maxRecordCount = m_jsonLayer["maxRecordCount"].Value<int>();
				supportsPagination = m_jsonLayer["advancedQueryCapabilities"]["supportsPagination"].Value<bool>();
			}
			catch { }

			string requestedFields = m_fields.GetAsString();

			// The id-list branch runs only when the server cannot page and the limit exceeds its
			// record cap. It fetches every matching id first, then posts them in blocks.
			if (!supportsPagination && m_itemMaxCount > maxRecordCount){
				url = m_layerId.ToString() + "/query?where=" +
					HttpUtility.UrlEncode(m_whereCondition) +
					"&returnIdsOnly=true&f=json";

				m_connection.Debugger.Log("Retrieving: " + url);

				JObject response = m_connection.Get(url);

				string objectIdsArray = "";

				try
				{
					objectIdsArray = response["objectIds"].ToString();
				}
				catch {
					var content = response.ToString(Formatting.None);
					m_connection.Debugger.Log("Getting feature ids failed: " + content);
					throw new Exception("Getting feature ids failed: " + content);
				}

				string[] objectIds = JsonConvert.DeserializeObject<string[]>(objectIdsArray);

				// Each request sends at most 1000 ids.
				int blockSize = Math.Min(maxRecordCount, 1000);
			
				int numberOfIds = Math.Min( Math.Min(m_itemMaxCount, blockSize), objectIds.Length);

				int startingId = 0;

				string ids = String.Join(",", objectIds, startingId, numberOfIds);

				do {
					url = m_layerId.ToString() + "/query";
					m_connection.Debugger.Log("Retrieving: " + url);

					string postBody = "";
					m_connection.AppendParameterToPostBody(ref postBody, "where", m_whereCondition);
					// With an empty id list, the request filters by the WHERE condition alone.
					// This happens when the id query returns no ids.
					if (ids.Length > 0)
						m_connection.AppendParameterToPostBody(ref postBody, "objectIds", ids);
					m_connection.AppendParameterToPostBody(ref postBody, "outFields", requestedFields);
					// Centroids are requested when the server supports them, otherwise full
					// geometry. FieldCollection reads the matching subtoken.
					m_connection.AppendParameterToPostBody(ref postBody, "returnGeometry", (!supportsCentroid).ToString());
					m_connection.AppendParameterToPostBody(ref postBody, "returnCentroid", supportsCentroid.ToString());
					// 4326 asks for WGS 84 longitude and latitude.
					m_connection.AppendParameterToPostBody(ref postBody, "outSR", "4326");
					m_connection.AppendParameterToPostBody(ref postBody, "f", "json");

					JObject arrayResponse = m_connection.Post(url, postBody);

					IEnumerable<JToken> features = null;

					try
					{
						features = arrayResponse["features"].Children();
					}
					catch {
						var content = arrayResponse.ToString(Formatting.None);
						m_connection.Debugger.Log("Getting features failed: " + content);
						throw new Exception("Getting features failed: " + content);
					}

					m_connection.Debugger.Log("Received " + features.Count() + " objects.");

					foreach (JToken item in features)
					{
						yield return m_fields.GetAsDataItem(item, m_jsonLayer, supportsCentroid ? "centroid" : "geometry");
					}

					startingId += numberOfIds;
					// Example with 1800 ids, limit 2500 and block 1000: the first block is 1000,
					// the second is min(800, min(1000, 1500)) = 800, then min(0, …) = 0 yields an
					// empty list and the loop stops.
					numberOfIds = Math.Min(objectIds.Length - startingId, Math.Min(numberOfIds, m_itemMaxCount - startingId));
					ids = String.Join(",", objectIds, startingId, numberOfIds);
				} while (ids.Length > 0);
			}else{
				// In the paged branch, a limit of 0 becomes unlimited.
				int itemMaxCount = m_itemMaxCount > 0 ? m_itemMaxCount : int.MaxValue;
				int resultOffset = 0;
				// Without pagination the count is 0, so the loop runs exactly once and the server
				// decides how many features to return.
				int resultRecordCount = supportsPagination ? Math.Min(itemMaxCount, maxRecordCount) : 0;

				do {
					url = m_layerId.ToString() + "/query";
					m_connection.Debugger.Log("Retrieving: " + url);

					string postBody = "";
					m_connection.AppendParameterToPostBody(ref postBody, "where", m_whereCondition);
					m_connection.AppendParameterToPostBody(ref postBody, "outFields", requestedFields);
					m_connection.AppendParameterToPostBody(ref postBody, "returnGeometry", (!supportsCentroid).ToString());
					m_connection.AppendParameterToPostBody(ref postBody, "returnCentroid", supportsCentroid.ToString());
					m_connection.AppendParameterToPostBody(ref postBody, "outSR", "4326");
					m_connection.AppendParameterToPostBody(ref postBody, "f", "json");
					if (supportsPagination) {
						m_connection.AppendParameterToPostBody(ref postBody, "resultRecordCount", resultRecordCount.ToString());
						m_connection.AppendParameterToPostBody(ref postBody, "resultOffset", resultOffset.ToString());
					}

					JObject response = m_connection.Post(url, postBody);

					IEnumerable<JToken> features = null;

					try
					{
						features = response["features"].Children();
					}
					catch
					{
						var content = response.ToString(Formatting.None);
						m_connection.Debugger.Log("Getting features failed: " + content);
						throw new Exception("Getting features failed: " + content);
					}

					m_connection.Debugger.Log("Received " + features.Count() + " objects.");

					foreach (JToken item in features)
					{
						yield return m_fields.GetAsDataItem(item, m_jsonLayer, supportsCentroid ? "centroid" : "geometry");
					}

					if (supportsPagination) {
						resultOffset += resultRecordCount;
						// A short page ends the loop. Example with limit 2500 and cap 1000: pages
						// of 1000 at offset 0, 1000 at 1000 and 500 at 2000. The offset then
						// reaches 2500 and the loop stops.
						resultRecordCount = features.Count() < resultRecordCount ? 0 : Math.Min(resultRecordCount, itemMaxCount - resultOffset);
					}
				} while (resultRecordCount > 0 && resultOffset < itemMaxCount);
			}
		}

		/// <summary>
		/// Left empty, so interrupting does not stop a running GetItems.
		/// </summary>
		public void Interrupt()
		{
		}
		public void CloseConnection()
		{
		}
		public void CompletedDataRetrieval()
		{
		}

		public void Debug()
		{
		}

		/// <summary>
		/// Entries are trimmed. An empty input gives one empty entry.
		/// </summary>
		private string[] ParseCommaSeparatedList(string list)
		{
			List<string> result = new List<string>();

			string[] parts = list.Split(',');

			foreach (string p in parts)
			{
				result.Add(p.Trim());
			}

			return result.ToArray();
		}

		private static bool AcceptAnyCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
    		return true;
		}
	}
}
