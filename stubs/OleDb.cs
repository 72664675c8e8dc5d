// Stand-in for the Jet OLE DB provider (System.Data.OleDb with Microsoft.Jet.OLEDB.4.0), which is
// Windows-only and not implemented in Mono. These types, compiled into the program, take the place
// of System.Data's and hand the work to SQLite through Mono.Data.Sqlite. Only the members the
// program calls. The database file is the connection string's Data Source; when it does not exist
// yet, Open makes it from the .sql file of the same name beside it (Data.mdb from Data.sql).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public enum OleDbType { BigInt, Boolean, Char, DBTimeStamp }

	public class OleDbConnection
	{
		private string _strFile;
		internal SqliteConnection _sqlite;

		public OleDbConnection(string connectionString)
		{
			_strFile = Regex.Match(connectionString, "Data Source=\"?([^\";]+)").Groups[1].Value.Replace('\\', '/');
			_sqlite = new SqliteConnection("Data Source=" + _strFile);
		}

		public void Open()
		{
			if (!File.Exists(_strFile))
			{
				string strSchema = File.ReadAllText(Path.ChangeExtension(_strFile, ".sql"));
				_sqlite.Open();
				new SqliteCommand(strSchema, _sqlite).ExecuteNonQuery();
				return;
			}
			_sqlite.Open();
		}

		public void Close()
		{
			_sqlite.Close();
		}
	}

	public class OleDbParameter
	{
		public string ParameterName;
		public object Value;
		public string SourceColumn;

		public OleDbParameter(string name, object value)
		{
			ParameterName = name;
			Value = value;
		}

		public OleDbParameter(string name, OleDbType dataType, int size, string sourceColumn)
		{
			ParameterName = name;
			SourceColumn = sourceColumn;
		}
	}

	public class OleDbParameterCollection : List<OleDbParameter>
	{
	}

	public class OleDbCommand
	{
		public string CommandText;
		public OleDbConnection Connection;
		public OleDbParameterCollection Parameters = new OleDbParameterCollection();

		public int ExecuteNonQuery()
		{
			return ToSqlite().ExecuteNonQuery();
		}

		// OLE DB binds parameters by position. SQLite numbers '?' and '@Name' placeholders by
		// first appearance, so the n-th parameter is bound to the n-th placeholder.
		internal SqliteCommand ToSqlite()
		{
			SqliteCommand command = new SqliteCommand(CommandText, Connection._sqlite);
			MatchCollection placeholders = Regex.Matches(CommandText, @"\?|@\w+");
			for (int i = 0; i < Parameters.Count; i++)
			{
				SqliteParameter parameter = new SqliteParameter();
				if (placeholders[i].Value != "?")
					parameter.ParameterName = placeholders[i].Value;
				parameter.Value = Parameters[i].Value ?? DBNull.Value;
				command.Parameters.Add(parameter);
			}
			return command;
		}
	}

	public class OleDbDataAdapter
	{
		public OleDbCommand SelectCommand = new OleDbCommand();
		public OleDbCommand InsertCommand;
		public OleDbCommand DeleteCommand;

		public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
		{
			SelectCommand.CommandText = selectCommandText;
			SelectCommand.Connection = connection;
		}

		public int Fill(DataSet dataSet, string srcTable)
		{
			return new SqliteDataAdapter(SelectCommand.ToSqlite()).Fill(dataSet, srcTable);
		}

		// Runs InsertCommand for each added row and DeleteCommand for each deleted row, each
		// parameter taking its value from its source column, then accepts those rows.
		public int Update(DataSet dataSet, string srcTable)
		{
			int nRows = 0;
			foreach (DataRow row in dataSet.Tables[srcTable].Select(null, null, DataViewRowState.Added | DataViewRowState.Deleted))
			{
				bool bDeleted = row.RowState == DataRowState.Deleted;
				OleDbCommand command = bDeleted ? DeleteCommand : InsertCommand;
				foreach (OleDbParameter parameter in command.Parameters)
					parameter.Value = row[parameter.SourceColumn, bDeleted ? DataRowVersion.Original : DataRowVersion.Current];
				nRows += command.ExecuteNonQuery();
				row.AcceptChanges();
			}
			return nRows;
		}
	}
}
