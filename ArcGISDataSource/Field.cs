/*
 * Describes one output column: its name, its .NET type, and how a raw JSON string becomes a value
 * of that type. Layer fields take their type from the ArcGIS type name or from an explicit
 * conversion rule. Synthetic columns get their name and type directly.
 */
using System;
using MFiles.Server.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcGISDataSource {
	public class Field
	{
		private JToken m_token;

		public string Name { get; private set; }
		public Type DataType { get; protected set; }

		public Field(JToken token)
		{
			m_token = token;

			Name = m_token["name"].Value<string>();
			// For example, "esriFieldTypeOID" and "esriFieldTypeSmallInteger" map to Int32 and
			// "esriFieldTypeDouble" to Double. Dates stay strings unless a conversion rule names
			// System.DateTime.
			DataType = DetermineType(token["type"].Value<string>());
		}

		public Field(JToken token, string type)
		{
			m_token = token;

			Name = m_token["name"].Value<string>();
			// An unknown type name gives a null DataType, and GetObject then returns the string
			// unchanged.
			DataType = Type.GetType(type);
		}

		public Field(string name, string type)
		{
			Name = name;
			DataType = Type.GetType(type);
		}

		public ColumnDefinition GetAsColumnDefinition()
		{
			var columnDefinition = new ColumnDefinition()
			{
				Name = Name,
				Type = DataType
			};

			return columnDefinition;
		}

		/// <summary>
		/// A failed parse returns null instead of throwing. Double uses the invariant culture, so
		/// "3.5" parses on any locale, while Int32 uses the current culture.
		/// </summary>
		public object GetObject(string strValue)
		{
			try
			{
				if (DataType == Type.GetType("System.Double"))
				{
					return double.Parse(strValue, System.Globalization.CultureInfo.InvariantCulture);
				}
				else if (DataType == Type.GetType("System.Int32"))
				{
					return int.Parse(strValue);
				}
				else if (DataType == Type.GetType("System.DateTime"))
				{
					if (strValue != null && strValue.Trim().Length > 0)
					{
						// The value is milliseconds since the Unix epoch. For example, "86400000"
						// gives 2 Jan 1970 00:00 UTC, which is then converted to the server's
						// local time.
						DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
						return DateTime.SpecifyKind(epoch.AddMilliseconds(Convert.ToInt64(strValue)), DateTimeKind.Utc).ToLocalTime();
					}
					else
					{
						return null;
					}
				}
			}
			catch
			{
				return null;
			}

			// Strings and any other type pass through as the raw text, which may be null.
			return strValue;
		}

		private Type DetermineType(string strType)
		{
			string search = strType.ToLower();
			if (search.EndsWith("double"))
			{
				return Type.GetType("System.Double");
			}
			else if (search.EndsWith("oid") || search.EndsWith("integer"))
			{
				return Type.GetType("System.Int32");
			}

			return Type.GetType("System.String");
		}
	}
}
