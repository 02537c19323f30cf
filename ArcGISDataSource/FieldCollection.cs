/*
 * Keeps fields under ordinals assigned in the order they are added. The selected ordinals drive
 * both the outFields list and the conversion of each feature's JSON into a data item. Names
 * starting with "Layer." read from the layer JSON, names starting with "Geometry." read from the
 * feature's geometry or centroid, and all others read from its attributes.
 */
using System;
using MFiles.Server.Extensions;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using ArcGISConnector;

namespace ArcGISDataSource
{
	public class FieldCollection
	{
		private Dictionary<int, Field> m_fields;
		/// <summary>
		/// GetAsDataItem and GetAsString iterate this, so SetColumnOrdinals must be called before
		/// either.
		/// </summary>
		private int[] m_columnOrdinals;
		private int m_ordinal;

		public FieldCollection()
		{
			m_fields = new Dictionary<int, Field>();
			m_ordinal = 0;
		}

		public void SetColumnOrdinals(int[] columnOrdinals){
			m_columnOrdinals = columnOrdinals;
		}

		public void Add(Field field)
		{
			// Ordinals start at 0 and rise by one per Add.
			m_fields.Add(m_ordinal, field);
			m_ordinal++;
		}

		public IEnumerable<ColumnDefinition> GetAsColumnDefinitions()
		{
			foreach (int ordinal in m_fields.Keys)
			{
				var cd = m_fields[ordinal].GetAsColumnDefinition();
				cd.Ordinal = ordinal;
				yield return cd;
			}
		}

		public DataItemSimple GetAsDataItem(JToken feature, JToken layer, string geometrySubtoken)
		{
			Dictionary<int, object> values = new Dictionary<int, object>();

			foreach (int ordinal in m_columnOrdinals)
			{
				string name = m_fields[ordinal].Name;
				if (name.StartsWith("Layer.")){
					// "Layer.name" reads the "name" key of the layer JSON. A missing key stores
					// null.
					name = name.Substring(6);
					
					try
					{
						values.Add(ordinal, m_fields[ordinal].GetObject(layer[name].Value<string>()));
					}
					catch
					{
						values.Add(ordinal, null);
					}
				} else {
					string token = "attributes";
					string value = "";

					if (name.StartsWith("Geometry.")){
						name = name.Substring(9);
						token = geometrySubtoken;

						// Missing or empty geometry leaves the value as "", which a Double field
						// then turns into null.
						if (token == "geometry" && feature[token]?.HasValues == true){
							var geometryType = layer["geometryType"].ToString();

							// If the layer gives no geometry type, it is guessed from which keys
							// the feature geometry has.
							if (String.IsNullOrEmpty(geometryType)){
								if (feature[token]["paths"] != null)
									geometryType = "esriGeometryPolyline";

								else if (feature[token]["x"] != null)
									geometryType = "esriGeometryPoint";

								else if (feature[token]["points"] != null)
									geometryType = "esriGeometryMultiPoint";

								else if (feature[token]["xmin"] != null)
									geometryType = "esriGeometryEnvelope";

								else if (feature[token]["rings"] != null)
									geometryType = "esriGeometryPolygon";
							}

							var jsonData = JObject.Parse(feature[token].ToString());

							// Points give x and y directly and envelopes give their xmin and ymin.
							// Polylines and polygons give the first vertex of the first path or
							// ring, and multipoints give their first point. Any other type gives
							// empty strings.
							var coordinates = Coordinates(geometryType, jsonData);
							
							value = coordinates[name];
						}
						else if (token == "centroid") {
							// A centroid object carries x and y directly.
							value = feature[token]?[name]?.Value<string>();
						}
					} else {
						// Attribute names are looked up with exact case.
						value = feature[token]?[name]?.Value<string>();
					}

					try
					{
						values.Add(ordinal, m_fields[ordinal].GetObject(value));
					}
					catch
					{
						values.Add(ordinal, null);
					}
				}
			}

			return new DataItemSimple(values);
		}

		/// <summary>
		/// Builds a comma list of real layer fields in ordinal order, leaving out synthetic ones.
		/// For example, ordinals 0, 2 and 4 for Name, Geometry.x and Layer.name give "Name". If
		/// only synthetic columns are chosen, the result is an empty string.
		/// </summary>
		public string GetAsString()
		{
			string fields = "";

			foreach (int ordinal in m_columnOrdinals)
			{
				string name = m_fields[ordinal].Name;
				if (name.StartsWith("Layer.") || name.StartsWith("Geometry."))
					continue;
				fields += name + ",";
			}

			if (fields.EndsWith(","))
				fields = fields.Remove(fields.Length - 1);

			return fields;
		}

		private Dictionary<string, string> Coordinates(string geometryType, JObject jsonData)
		{
			var x = "";
			var y = "";
			switch (geometryType)
			{
				case "esriGeometryPolyline":
					foreach (var row in jsonData)
					{
						x = row.Value[0]?[0]?[0]?.Value<string>();
						y = row.Value[0]?[0]?[1]?.Value<string>();
					}
					break;
				case "esriGeometryPoint":
					x = jsonData["x"].Value<string>();
					y = jsonData["y"].Value<string>();
					break;
				case "esriGeometryMultiPoint":
					foreach (var row in jsonData)
					{
						x = row.Value[0]?[0]?.Value<string>();
						y = row.Value[0]?[1]?.Value<string>();
					}
					break;
				case "esriGeometryEnvelope":
					x = jsonData["xmin"]?.Value<string>();
					y = jsonData["ymin"]?.Value<string>();
					break;
				case "esriGeometryPolygon":
					foreach (var row in jsonData)
					{
						x = row.Value[0]?[0]?[0]?.Value<string>();
						y = row.Value[0]?[0]?[1]?.Value<string>();
					}
					break;
				default:
					break;
			}

			return new Dictionary<string, string>() {
				{ "x", x },
				{ "y", y }
			};

		}

	}
}
