// Does M-Files Server's part as the host of the plug-in, which cannot be had here: opens a connection,
// retrieves every column of the selected layer and prints the columns and rows tab-separated.
// Start: Example.exe "<connection string>" "<select statement>"
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Example
{
	public class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				foreach (string line in Lines(args[0], args[1]))
				{
					Console.WriteLine(line);
				}
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		/// <summary>
		/// Retrieves the rows of a select statement as the host does: the column names first, then the values
		/// of each item, tab-separated in invariant culture, empty for null.
		/// </summary>
		public static IEnumerable<string> Lines(string connectionString, string selectStatement)
		{
			var connection = new ArcGISDataSource.ArcGISDataSource().OpenConnection(connectionString, Guid.NewGuid());
			connection.PrepareForDataRetrieval(selectStatement);

			var columns = connection.GetAvailableColumns().ToList();
			connection.SetColumnsToRetrieve(columns.Select(c => c.Ordinal).ToArray());
			yield return string.Join("\t", columns.Select(c => c.Name));

			foreach (var item in connection.GetItems())
			{
				yield return string.Join("\t",
					columns.Select(c => Convert.ToString(item.GetValue(c.Ordinal), CultureInfo.InvariantCulture)));
			}

			connection.CompletedDataRetrieval();
			connection.CloseConnection();
		}
	}
}
