// Stand-in for SQL Server Compact (System.Data.SqlServerCe): commands, parameters, readers and the
// updatable result set, on top of Microsoft.Data.Sqlite. Only the members that the project calls
// are here.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    [Flags]
    public enum ResultSetOptions
    {
        None = 0,
        Updatable = 1
    }

    /// <summary>
    /// A command on a SqlCeConnection. TableDirect names a table in CommandText and is read through
    /// ExecuteResultSet.
    /// </summary>
    public class SqlCeCommand : SqliteCommand
    {
        private CommandType commandType = CommandType.Text;

        public override CommandType CommandType
        {
            get { return this.commandType; }
            set { this.commandType = value; }
        }

        public new SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(base.ExecuteReader());
        }

        /// <summary>
        /// Opens the table that CommandText names for inserts.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            if (this.commandType != CommandType.TableDirect || (options & ResultSetOptions.Updatable) == 0)
                throw new NotSupportedException("Only an updatable TableDirect result set is supported.");
            return new SqlCeResultSet(this.Connection, this.CommandText);
        }
    }

    public class SqlCeParameter : SqliteParameter
    {
        public SqlCeParameter(string name, object value) : base(name, value)
        {
        }
    }

    /// <summary>
    /// Reads the rows of a query.
    /// </summary>
    public class SqlCeDataReader : IDisposable
    {
        private SqliteDataReader reader;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return this.reader.Read();
        }

        public int GetInt32(int ordinal)
        {
            return this.reader.GetInt32(ordinal);
        }

        public string GetString(int ordinal)
        {
            return this.reader.GetString(ordinal);
        }

        public DateTime GetDateTime(int ordinal)
        {
            return this.reader.GetDateTime(ordinal);
        }

        public void Dispose()
        {
            this.reader.Dispose();
        }
    }

    /// <summary>
    /// A table opened for inserts; each Insert writes the record's current values as a new row.
    /// </summary>
    public class SqlCeResultSet : IDisposable
    {
        private SqliteCommand insert;
        private int columns;

        internal SqlCeResultSet(SqliteConnection connection, string table)
        {
            List<string> names = new List<string>();
            using (SqliteCommand comm = connection.CreateCommand())
            {
                comm.CommandText = "SELECT name FROM pragma_table_info(@table)";
                comm.Parameters.AddWithValue("@table", table);
                using (SqliteDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                        names.Add(reader.GetString(0));
                }
            }
            if (names.Count == 0)
                throw new InvalidOperationException("The table " + table + " does not exist.");

            this.columns = names.Count;
            this.insert = connection.CreateCommand();
            this.insert.CommandText = "INSERT INTO [" + table + "] ([" + string.Join("], [", names) + "]) VALUES ("
                + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
        }

        public SqlCeUpdatableRecord CreateRecord()
        {
            return new SqlCeUpdatableRecord(this.columns);
        }

        public void Insert(SqlCeUpdatableRecord record)
        {
            this.insert.Parameters.Clear();
            for (int i = 0; i < this.columns; i++)
                this.insert.Parameters.AddWithValue("@p" + i, record.Values[i] ?? DBNull.Value);
            this.insert.ExecuteNonQuery();
        }

        public void Close()
        {
            this.insert.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// The values of one row to insert, by column ordinal.
    /// </summary>
    public class SqlCeUpdatableRecord
    {
        internal object[] Values;

        internal SqlCeUpdatableRecord(int columns)
        {
            this.Values = new object[columns];
        }

        public void SetInt32(int ordinal, int value)
        {
            this.Values[ordinal] = value;
        }

        public void SetString(int ordinal, string value)
        {
            this.Values[ordinal] = value;
        }
    }
}
