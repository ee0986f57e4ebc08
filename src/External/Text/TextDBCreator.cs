/*
 * Builds and updates the SQL Server Compact text databases that TextProvider queries: a Texts
 * table of integer ids and strings, plus an Information table with one row per generation run.
 * CreateCeDatabase replaces any file at the path, creates the schema and records a run. It then
 * fills Texts through either table-direct inserts or parameterized SQL. UpdateCeDatabase opens an
 * existing encrypted file, records another run and upserts the given texts. GetLastGenerationDate
 * reads the newest run back as a date without its time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlServerCe;
using SqlCEUtils;
using System.Data;
using System.Linq;

namespace MelbeBex.Common.External.Text
{
    public class TextDBCreator
    {
        public static void CreateCeDatabase(string outpath, string version, 
                                            Dictionary<int, string> values, bool tableDirect, string pwd)
        {
            // Removes any earlier file so the database is always built from scratch.
            if (File.Exists(outpath)) File.Delete(outpath);

            if (!DbConnectionProvider.CreateSqlCEDatabase_PPC2003<SqlCeEngine>(outpath, pwd))
                throw new Exception("Failed to create text database at " + outpath);

            SqlCeConnection conn = null;
            try
            {
                conn = DbConnectionProvider.GetCEConnectionPPC2003<SqlCeConnection>(outpath, pwd);
                conn.Open();
                SqlCeCommand comm = conn.CreateCommand();

                // Max throws on an empty dictionary, so at least one text is required. Because of
                // the +1, the longest text may have at most 3999 characters: 3999 gives 4000 and
                // passes, while 4000 gives 4001 and throws.
                int maxlength = values.Max(d => d.Value.Length) + 1;
                if (maxlength > 4000)
                    throw new Exception("Texts are too long! ntext column needed");
                
                // The column width stays at 4000 whatever the measured maximum is.
                comm.CommandText = string.Format("CREATE TABLE Texts (ID int PRIMARY KEY, Value nvarchar({0}))", 4000);
                comm.ExecuteNonQuery();
                
                comm.CommandText = "CREATE TABLE Information (Generated datetime, CreatedBy nvarchar(100), Release nvarchar(10))";
                comm.ExecuteNonQuery();

                // Each run adds a row, and GetLastGenerationDate takes the newest Generated value
                // across all of them.
                comm.CommandText = "INSERT INTO Information (Generated, CreatedBy, Release) VALUES (@dt, @cb, @rel)";
                comm.Parameters.Clear();
                comm.Parameters.AddWithValue("dt", DateTime.Now);
                comm.Parameters.AddWithValue("cb", Environment.UserName);
                comm.Parameters.AddWithValue("rel", version);
                comm.ExecuteNonQuery();
                
                // The table-direct route stores values untrimmed and only logs rows that fail,
                // while the SQL route trims trailing whitespace and lets any failure propagate.
                if (tableDirect)
                    InsertValuesIntoDatabaseUsingTableDirect(conn, values);
                else
                    InsertValuesIntoDatabase(conn, values, false);
            }
            finally
            {
                // The connection is closed even when schema creation or the inserts throw.
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        public static void UpdateCeDatabase(string outpath, string password, string version, Dictionary<int, string> values)
        {
            // Opens the file directly with encryption on, rather than through DbConnectionProvider
            // as CreateCeDatabase does.
            string connString = string.Format("Data Source={0}; Encrypt = TRUE; Password={1}", outpath, password);
            using (SqlCeConnection conn = new SqlCeConnection(connString))
            {
                conn.Open();

                SqlCeCommand comm = conn.CreateCommand();
                comm.CommandText = "INSERT INTO Information (Generated, CreatedBy, Release) VALUES (@dt, @cb, @rel)";
                comm.Parameters.Clear();
                comm.Parameters.AddWithValue("dt", DateTime.Now);
                comm.Parameters.AddWithValue("cb", Environment.UserName);
                comm.Parameters.AddWithValue("rel", version);
                comm.ExecuteNonQuery();

                // Existing ids are updated in place and new ids are inserted, so texts absent from
                // values stay untouched.
                InsertValuesIntoDatabase(conn, values, true);
            }
        }

        /// <summary>
        /// Writes each pair through one reused command; with inUpdate false every pair is inserted,
        /// so the Texts table must not already hold any of the ids.
        /// </summary>
        private static void InsertValuesIntoDatabase(SqlCeConnection anOpenConnection, Dictionary<int, string> values, bool inUpdate)
        {
            using (SqlCeCommand comm = anOpenConnection.CreateCommand())
            {
                foreach (KeyValuePair<int, string> i in values)
                {
                    if (inUpdate)
                    {
                        // Checks each id for an existing row; a found row is updated through a
                        // second command, because this command's reader is still open.
                        comm.CommandText = "SELECT ID FROM Texts WHERE ID = " + i.Key;
                        using (SqlCeDataReader sdr = comm.ExecuteReader())
                        {
                            if (sdr.Read())
                            {
                                using (SqlCeCommand ucomm = anOpenConnection.CreateCommand())
                                {
                                    ucomm.CommandText = "UPDATE Texts SET Value = @v WHERE ID = @i";
                                    ucomm.Parameters.Clear();
                                    ucomm.Parameters.AddWithValue("i", i.Key);
                                    ucomm.Parameters.AddWithValue("v", i.Value.TrimEnd());
                                    ucomm.ExecuteNonQuery();
                                }
                                // Skips the INSERT below; leaving the using block closes the
                                // reader first.
                                continue;
                            }
                        }
                    }

                    // Reached for new ids in update mode and for every id otherwise;
                    // Parameters.Clear drops the previous row's values.
                    comm.CommandText = "INSERT INTO Texts (ID, Value) VALUES (@i, @v)";
                    comm.Parameters.Clear();
                    comm.Parameters.AddWithValue("i", i.Key);
                    comm.Parameters.AddWithValue("v", i.Value.TrimEnd());
                    comm.ExecuteNonQuery();
                }
            }
        }
        
        public static void InsertValuesIntoDatabaseUsingTableDirect(SqlCeConnection anOpenConnection, Dictionary<int, string> values)
        {
            SqlCeCommand comm = anOpenConnection.CreateCommand();
            // With TableDirect the command text is the table name, and rows are written without
            // SQL.
            comm.CommandText = "Texts";
            comm.CommandType = CommandType.TableDirect;
            
            SqlCeResultSet csdr = comm.ExecuteResultSet(ResultSetOptions.Updatable);
            // One record buffer is refilled for every pair; ordinals 0 and 1 follow the ID, Value
            // column order created in CreateCeDatabase.
            SqlCeUpdatableRecord rec = csdr.CreateRecord();
            foreach (KeyValuePair<int, string> i in values)
            {
                rec.SetInt32(0, i.Key);
                rec.SetString(1, i.Value);
                try
                {
                    csdr.Insert(rec);
                }
                catch (Exception e)
                {
                    // A row that fails to insert is reported to the console and skipped, and the
                    // loop goes on with the next pair.
                    Console.WriteLine(e.Message);
                }
            }
            csdr.Close();
            csdr.Dispose();
            comm.Dispose();
        }

        public static DateTime GetLastGenerationDate(string connectionString)
        {
            try
            {
                using (SqlCeConnection conn = new SqlCeConnection(connectionString))
                {
                    conn.Open();
                    SqlCeCommand comm = conn.CreateCommand();
                    // MAX over every run picks the most recent generation time.
                    comm.CommandText = "SELECT MAX(Generated) FROM Information";

                    using (SqlCeDataReader sdr = comm.ExecuteReader())
                    {
                        if (sdr.Read())
                        {
                            DateTime dateTime = sdr.GetDateTime(0);
                            // Drops the time of day; for example, a run at 14:30 yields midnight
                            // of that same day.
                            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day);
                        }
                    }
                }
            }
            catch 
            {
            }
            // Any failure lands here, including a missing file, a missing table, or an empty
            // Information table whose MAX gives NULL. TextProvider's date-filtered overload
            // recognises this fallback by its year and then applies no date filter.
            return new DateTime(1980,01,01);
        }
       
    }
}
