using System;
using System.Linq;
using ArcGISDataSource;
using MFiles.Server.Extensions;
using Xunit;
using static Example.Program;

namespace Tests
{
	public class DataSourceTests : IClassFixture<StandIn>
	{
		private StandIn m_server;

		public DataSourceTests(StandIn server)
		{
			m_server = server;
		}

		private IDataSourceConnection Open(string selectStatement)
		{
			var connection = new ArcGISDataSource.ArcGISDataSource().OpenConnection(m_server.ConnectionString, Guid.NewGuid());
			connection.PrepareForDataRetrieval(selectStatement);
			return connection;
		}

		private string[] Columns(string selectStatement)
		{
			return Open(selectStatement).GetAvailableColumns()
				.Select(c => c.Ordinal + " " + c.Name + " " + c.Type.Name).ToArray();
		}

		[Fact]
		public void ConnectionIsReadOnlyWithoutSingleItemsAndItsEndsDoNothing()
		{
			var source = new ArcGISDataSource.ArcGISDataSource();
			var connection = source.OpenConnection(m_server.ConnectionString, Guid.NewGuid());

			Assert.False(source.CanAlterData());
			Assert.IsType<ArcGISDataSourceConnection>(connection);
			Assert.False(connection.CanGetOneItem());
			// Single-item lookup throws NotSupportedException, while the ending calls must return
			// quietly even though no retrieval was prepared.
			Assert.Throws<NotSupportedException>(() => connection.GetOneItem(0, "1"));
			connection.Interrupt();
			connection.CompletedDataRetrieval();
			connection.CloseConnection();
		}

		[Fact]
		public void ColumnsAreTheChosenFieldsTypedByRuleThenGeometryUnlessNoGeometryThenLayer()
		{
			// With * every layer field is typed by its field type, and the date field BUILT stays
			// String. The x and y coordinates and the layer name are appended after the fields.
			Assert.Equal(new[] { "0 OBJECTID Int32", "1 NAME String", "2 HEIGHT Double", "3 BUILT String",
				"4 Geometry.x Double", "5 Geometry.y Double", "6 Layer.name String" }, Columns("0;*"));
			// Fields come in the order named, matched regardless of case. The rule retypes BUILT
			// as DateTime, and nogeometry drops the coordinates but keeps Layer.name.
			Assert.Equal(new[] { "0 BUILT DateTime", "1 NAME String", "2 Layer.name String" },
				Columns("0;built, name;;;BUILT>System.DateTime;nogeometry"));
		}

		[Fact]
		public void OnlyTheChosenColumnsAreFilled()
		{
			var connection = Open("2;*");
			connection.GetAvailableColumns().ToList();
			// Ordinals 1 and 3 are NAME and Geometry.y of the Roads layer, so every other ordinal
			// of the item reads null.
			connection.SetColumnsToRetrieve(new[] { 1, 3 });

			var item = connection.GetItems().First();

			Assert.Equal(new object[] { null, "Ring Road", null, 60.25, null },
				Enumerable.Range(0, 5).Select(item.GetValue));
		}

		[Fact]
		public void ItemsOfAPagingLayerComePageByPageUpToTheMaxCount()
		{
			// BUILT has no rule, so it comes out as the server's raw millisecond number, and a
			// missing date comes out as an empty field.
			Assert.Equal(new[] {
				"OBJECTID\tNAME\tHEIGHT\tBUILT\tGeometry.x\tGeometry.y\tLayer.name",
				"1\tTower A\t45.5\t1577836800000\t24.94\t60.17\tTowers",
				"2\tTower B\t120\t946684800000\t25.01\t60.2\tTowers",
				"3\tMast C\t30.25\t\t24.75\t60.25\tTowers",
				"4\tTower D\t80\t1262304000000\t23.5\t61.5\tTowers",
				"5\tMast E\t12.5\t1609459200000\t22.25\t60.45\tTowers" }, Lines(m_server.ConnectionString, "0;*;;5"));
			// Max count 3 gives three items plus the header; without a max count all five features
			// come back.
			Assert.Equal(4, Lines(m_server.ConnectionString, "0;*;;3").Count());
			Assert.Equal(6, Lines(m_server.ConnectionString, "0;NAME").Count());
		}

		[Fact]
		public void ItemsOfALayerThatDoesNotPageComeInOneRequestOrInBlocksOfIds()
		{
			// The trailing Layer.name column is cut off; max count 2 yields two parks and 10
			// yields all three.
			Assert.Equal(new[] { "NAME\tGeometry.x\tGeometry.y", "Central Park\t25\t60.5", "Pine Park\t22.5\t62.5" },
				Lines(m_server.ConnectionString, "1;NAME;;2").Select(l => l.Substring(0, l.LastIndexOf('\t'))));
			Assert.Equal(new[] { "NAME\tGeometry.x\tGeometry.y", "Central Park\t25\t60.5", "Pine Park\t22.5\t62.5",
				"Lake Park\t23\t61" },
				Lines(m_server.ConnectionString, "1;NAME;;10").Select(l => l.Substring(0, l.LastIndexOf('\t'))));
			Assert.Equal(new[] { "NAME\tGeometry.x\tGeometry.y\tLayer.name", "Ring Road\t24.5\t60.25\tRoads",
				"Coast Road\t22\t60\tRoads" }, Lines(m_server.ConnectionString, "2;NAME"));
		}

		[Fact]
		public void WhereSelectsTheItemsOfEitherWay()
		{
			// The where clause filters both the paging layer 0 and layer 1; only the first field
			// of each line is compared.
			Assert.Equal(new[] { "NAME", "Tower A", "Tower B", "Tower D" },
				Lines(m_server.ConnectionString, "0;NAME;NAME LIKE 'Tower%';10;;nogeometry").Select(l => l.Split('\t')[0]));
			Assert.Equal(new[] { "NAME", "Pine Park" },
				Lines(m_server.ConnectionString, "1;NAME;NAME = 'Pine Park';10").Select(l => l.Split('\t')[0]));
		}

		[Fact]
		public void FailuresThrowWhatTheServerSaid()
		{
			// ToList forces the lazy Lines iterator; without it nothing would run and nothing
			// would throw. The server's error JSON is quoted in the message.
			var e = Assert.Throws<Exception>(() => Lines(m_server.ConnectionString, "0;*;NAME ~ 1;5").ToList());
			Assert.StartsWith("Getting features failed: {\"error\":{\"code\":400", e.Message);

			// Layer 1 fails earlier than layer 0, at the request for feature ids.
			e = Assert.Throws<Exception>(() => Lines(m_server.ConnectionString, "1;*;NAME ~ 1;5").ToList());
			Assert.StartsWith("Getting feature ids failed: {\"error\":{\"code\":400", e.Message);

			e = Assert.Throws<Exception>(() => Lines("url=" + m_server.Url, "2;*").ToList());
			Assert.StartsWith("Getting features failed: {\"error\":{\"code\":499", e.Message);

			// A missing url fails when the connection opens, with the same message as the
			// ArcGISConnection constructor.
			e = Assert.Throws<Exception>(() => Lines("username=demo;password=demo", "2;*").ToList());
			Assert.Equal("Required parameter \"url\" not found in the connection string.", e.Message);
		}
	}
}
