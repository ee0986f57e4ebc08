using System;
using System.Data.Common;
using MelbeBex.Common;

namespace SqlCEUtils
{
    /// <summary>
    /// Creates SQL Server Compact databases and connections through the engine and connection types
    /// that the caller names, so the same code serves each Compact version whose assembly holds them.
    /// </summary>
    public static class DbConnectionProvider
    {
        /// <summary>
        /// Creates an empty password-protected database at path with the engine type T, which takes
        /// a connection string in its constructor and has a CreateDatabase method. Returns false when
        /// the engine fails, for example because the file already exists.
        /// </summary>
        public static bool CreateSqlCEDatabase_PPC2003<T>(string path, string password)
        {
            try
            {
                dynamic engine = Activator.CreateInstance(typeof(T), ConnectionString(path, password));
                engine.CreateDatabase();
                return true;
            }
            catch (Exception e)
            {
                CSDebug.WriteTrace(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns an unopened connection of type T to the database at path.
        /// </summary>
        public static T GetCEConnectionPPC2003<T>(string path, string password) where T : DbConnection, new()
        {
            return GetCEConnection<T>(path, password);
        }

        /// <summary>
        /// Returns an unopened connection of type T to the database at path.
        /// </summary>
        public static T GetCEConnection<T>(string path, string password) where T : DbConnection, new()
        {
            T conn = new T();
            conn.ConnectionString = ConnectionString(path, password);
            return conn;
        }

        private static string ConnectionString(string path, string password)
        {
            return string.Format("Data Source={0}; Encrypt = TRUE; Password={1}", path, password);
        }
    }
}
