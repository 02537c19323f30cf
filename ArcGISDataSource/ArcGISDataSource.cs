using MFiles.Server.Extensions;

namespace ArcGISDataSource
{
	public class ArcGISDataSource: IDataSource
	{
		/// <summary>
		/// Returns a connection that Indexing Service (or possibly another data source user implementation) can use to get the data through
		/// </summary>
		public IDataSourceConnection OpenConnection(string connectionString, System.Guid configurationId)
		{
			// Each call builds a new connection from the connection string alone.
			return new ArcGISDataSourceConnection(connectionString);
		}

		/// <summary>
		/// True if the data source can be altered and it should be offered as an option as a destination in indexing service jobs
		/// </summary>
		public bool CanAlterData()
		{
			// Always false, so this source is never offered as an indexing destination.
			return false;
		}

	}
}
