// Stand-in for M-Files' own API assembly MFiles.Server.Extensions, which M-Files Server ships and no
// registry serves. It holds only the types and members that the ArcGISDataSource plug-in and its host use.
using System;
using System.Collections.Generic;

namespace MFiles.Server.Extensions
{
	/// <summary>
	/// An external data source that the host loads and opens connections to.
	/// </summary>
	public interface IDataSource
	{
		IDataSourceConnection OpenConnection(string connectionString, Guid configurationId);

		bool CanAlterData();
	}

	/// <summary>
	/// A connection through which the host retrieves the rows of a data source.
	/// </summary>
	public interface IDataSourceConnection
	{
		void PrepareForDataRetrieval(string selectStatement);

		IEnumerable<ColumnDefinition> GetAvailableColumns();

		void SetColumnsToRetrieve(int[] columnOrdinals);

		bool CanGetOneItem();

		DataItem GetOneItem(int columnOrdinalExtID, string externalID);

		IEnumerable<DataItem> GetItems();

		void Interrupt();

		void CompletedDataRetrieval();

		void CloseConnection();
	}

	/// <summary>
	/// A column of a data source: its name, value type and ordinal.
	/// </summary>
	public class ColumnDefinition
	{
		public string Name { get; set; }

		public Type Type { get; set; }

		public int Ordinal { get; set; }
	}

	/// <summary>
	/// A row of a data source, whose values the host reads by column ordinal.
	/// </summary>
	public abstract class DataItem
	{
		public abstract object GetValue(int ordinal);
	}

	/// <summary>
	/// A row made from its values by column ordinal; a column without a value reads as null.
	/// </summary>
	public class DataItemSimple : DataItem
	{
		private Dictionary<int, object> m_values;

		public DataItemSimple(Dictionary<int, object> values)
		{
			m_values = values;
		}

		public override object GetValue(int ordinal)
		{
			object value;
			m_values.TryGetValue(ordinal, out value);
			return value;
		}
	}
}
