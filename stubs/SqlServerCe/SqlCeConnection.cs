// Stand-in for SQL Server Compact (System.Data.SqlServerCe), a Windows-native engine that no
// registry here serves. An .sdf file is an SQLite database, encrypted with its password through
// SQLite3 Multiple Ciphers, and Microsoft.Data.Sqlite does the storage. Only the members that the
// project calls are here.
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Creates a new, empty database file.
    /// </summary>
    public class SqlCeEngine
    {
        private string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Creates the file that the connection string names; an existing file is an error.
        /// </summary>
        public void CreateDatabase()
        {
            SqliteConnectionStringBuilder builder = SqlCeConnection.ToSqlite(this.connectionString);
            if (File.Exists(builder.DataSource))
                throw new IOException("The database file already exists: " + builder.DataSource);

            builder.Mode = SqliteOpenMode.ReadWriteCreate;
            using (SqliteConnection conn = new SqliteConnection(builder.ToString()))
            {
                conn.Open();
                // Writes the first page, so the new file is a database that only its password opens.
                using (SqliteCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "PRAGMA user_version = 1";
                    comm.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// A connection to an existing database file, taking connection strings such as
    /// "Data Source=x.sdf; Encrypt = TRUE; Password=pw".
    /// </summary>
    public class SqlCeConnection : SqliteConnection
    {
        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString) : base(connectionString)
        {
        }

        public override string ConnectionString
        {
            get { return base.ConnectionString; }
            set { base.ConnectionString = string.IsNullOrEmpty(value) ? value : ToSqlite(value).ToString(); }
        }

        /// <summary>
        /// Fails, as SQL Server Compact does, for a missing file, a file that is no database and a
        /// wrong password. Text compares without regard to case, as in a Compact database.
        /// </summary>
        public override void Open()
        {
            base.Open();
            this.CreateCollation("BINARY", (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
            try
            {
                using (SqliteCommand comm = base.CreateCommand())
                {
                    comm.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                    comm.ExecuteScalar();
                }
            }
            catch
            {
                Close();
                throw;
            }
        }

        public override SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        /// <summary>
        /// Turns a Compact connection string into an SQLite one that opens only an existing file and
        /// is not pooled, so a file that was deleted and created again is really the new one.
        /// </summary>
        internal static SqliteConnectionStringBuilder ToSqlite(string connectionString)
        {
            DbConnectionStringBuilder ce = new DbConnectionStringBuilder { ConnectionString = connectionString };
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = ce.ContainsKey("Data Source") ? (string)ce["Data Source"] : string.Empty,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            };
            if (ce.ContainsKey("Password"))
                builder.Password = (string)ce["Password"];
            return builder;
        }
    }
}
