/*
 * Tests Field and FieldCollection with no server. The tests cover how a column type follows from
 * an ArcGIS field type or a rule, and how raw strings parse into values. They also cover which
 * field names go into a query, and how a feature's attributes, geometry or centroid and the
 * layer's name fill a DataItem. Parsing and coordinate tests run under fi-FI, whose decimal
 * separator is a comma, so they pass only if values are read in invariant format.
 */
using System;
using System.Globalization;
using System.Threading;
using ArcGISDataSource;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	public class FieldTests
	{
		[Theory]
		[InlineData("esriFieldTypeOID", null, typeof(int))]
		[InlineData("esriFieldTypeInteger", null, typeof(int))]
		[InlineData("esriFieldTypeDouble", null, typeof(double))]
		[InlineData("esriFieldTypeDate", null, typeof(string))]
		[InlineData("esriFieldTypeDate", "System.DateTime", typeof(DateTime))]
		public void TypeComesFromTheFieldTypeOrARule(string fieldType, string rule, Type expected)
		{
			var token = JObject.FromObject(new { name = "F", type = fieldType });

			// A rule, when given, decides the type, so a date field is String unless the rule asks
			// for System.DateTime.
			var field = rule == null ? new Field(token) : new Field(token, rule);

			Assert.Equal(expected, field.GetAsColumnDefinition().Type);
		}

		/// <summary>
		/// Runs a test in a culture whose decimal separator is a comma.
		/// </summary>
		internal static void InFinnish(Action test)
		{
			// The culture is restored in finally, so a failing assertion does not leave later
			// tests on this thread in Finnish.
			var culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
			try
			{
				test();
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void GetObjectParsesByTypeAndGivesNullForWhatDoesNotParse()
		{
			InFinnish(() =>
			{
				Assert.Equal(24.5, new Field("d", "System.Double").GetObject("24.5"));
				Assert.Equal(7, new Field("i", "System.Int32").GetObject("7"));
				// A date string is Unix milliseconds in UTC, returned as local time; 1577836800000
				// is 2020-01-01 00:00 UTC.
				Assert.Equal(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(),
					new Field("t", "System.DateTime").GetObject("1577836800000"));
				// Blank or unparsable text gives null instead of an exception, while a String
				// field keeps the text as is.
				Assert.Null(new Field("t", "System.DateTime").GetObject(" "));
				Assert.Null(new Field("d", "System.Double").GetObject("tall"));
				Assert.Equal("tall", new Field("s", "System.String").GetObject("tall"));
			});
		}
	}

	public class FieldCollectionTests
	{
		/// <summary>
		/// Two layer attributes sit at ordinals 0 and 1, x and y at 2 and 3, and the layer name at
		/// 4; the ordinals passed in choose which ones are retrieved.
		/// </summary>
		private static FieldCollection Collection(params int[] ordinals)
		{
			var fields = new FieldCollection();
			fields.Add(new Field(JObject.FromObject(new { name = "OBJECTID", type = "esriFieldTypeOID" })));
			fields.Add(new Field(JObject.FromObject(new { name = "NAME", type = "esriFieldTypeString" })));
			fields.Add(new Field("Geometry.x", "System.Double"));
			fields.Add(new Field("Geometry.y", "System.Double"));
			fields.Add(new Field("Layer.name", "System.String"));
			fields.SetColumnOrdinals(ordinals);
			return fields;
		}

		[Fact]
		public void GetAsStringNamesOnlyTheChosenFieldsOfTheLayer()
		{
			// Only OBJECTID and NAME come from the layer, so the coordinate and layer-name columns
			// never enter the field list, even when chosen.
			Assert.Equal("OBJECTID,NAME", Collection(0, 1, 2, 3, 4).GetAsString());
			Assert.Equal("NAME", Collection(1, 3).GetAsString());
		}

		[Theory]
		[InlineData("esriGeometryPoint", "{x: 1.5, y: 2.5}")]
		[InlineData("esriGeometryMultiPoint", "{points: [[1.5, 2.5], [3, 4]]}")]
		[InlineData("esriGeometryPolyline", "{paths: [[[1.5, 2.5], [3, 4]]]}")]
		[InlineData("esriGeometryPolygon", "{rings: [[[1.5, 2.5], [3, 4], [3, 2.5], [1.5, 2.5]]]}")]
		[InlineData("esriGeometryEnvelope", "{xmin: 1.5, ymin: 2.5, xmax: 3, ymax: 4}")]
		public void CoordinatesComeFromEachKindOfGeometryDeclaredOrInferred(string geometryType, string geometry)
		{
			// Each geometry kind puts its first point or minimum corner at 1.5, 2.5, which the
			// item must report as x and y.
			var feature = JObject.Parse("{attributes: {OBJECTID: 4, NAME: 'Mast'}, geometry: " + geometry + "}");

			// The empty declared type checks that the kind is recognised from the geometry's own
			// keys when the layer does not name it.
			foreach (var declared in new[] { geometryType, "" })
			{
				var layer = JObject.FromObject(new { name = "Towers", geometryType = declared });

				FieldTests.InFinnish(() =>
				{
					var item = Collection(0, 1, 2, 3, 4).GetAsDataItem(feature, layer, "geometry");

					Assert.Equal(new object[] { 4, "Mast", 1.5, 2.5, "Towers" },
						new[] { item.GetValue(0), item.GetValue(1), item.GetValue(2), item.GetValue(3), item.GetValue(4) });
				});
			}
		}

		[Fact]
		public void CoordinatesComeFromTheCentroidAndOnlyChosenColumnsAreFilled()
		{
			var feature = JObject.Parse("{attributes: {NAME: 'Park'}, centroid: {x: 1.5, y: 2.5}}");
			var layer = JObject.FromObject(new { name = "Parks", geometryType = "esriGeometryPolygon" });

			// The last argument names the feature key to read coordinates from, here the centroid.
			// Ordinals 1 to 3 leave OBJECTID and Layer.name null.
			var item = Collection(1, 2, 3).GetAsDataItem(feature, layer, "centroid");

			Assert.Equal(new object[] { null, "Park", 1.5, 2.5, null },
				new[] { item.GetValue(0), item.GetValue(1), item.GetValue(2), item.GetValue(3), item.GetValue(4) });

			// A feature without the named key gets null coordinates, while its attributes are
			// still filled.
			item = Collection(1, 2, 3).GetAsDataItem(JObject.Parse("{attributes: {NAME: 'Park'}}"), layer, "geometry");

			Assert.Equal(new object[] { "Park", null, null }, new[] { item.GetValue(1), item.GetValue(2), item.GetValue(3) });
		}
	}
}
