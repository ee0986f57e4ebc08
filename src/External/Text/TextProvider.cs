/*
 * Resolves integer text ids to display strings through one lazily created shared instance. GetText
 * tries these sources in order: the texts given to LoadExtraTexts, the central SQL Server database
 * when UseCentralTextDB is on, the local Compact database of the chosen language, the local
 * English database, and finally the caller's alternative text. SetupCompactEdition must run before
 * the local databases can answer. It opens two long-lived connections whose commands are reused
 * across queries, so every use of them takes dbLock. The central connection is opened through
 * UseCentralTextDB or the date-filtered bulk read, while the other central reads open their own
 * short-lived connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Data;

using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Data.Common;
using SqlCEUtils;

namespace MelbeBex.Common.External.Text
{
    public class TextProvider : IDisposable
    {
        private const string centralDatabaseConnectionString = "Data Source=textserver.example\\LABSQLSERVER;Initial Catalog=TextManager;Integrated Security=false;User ID=TextManager;Password=<password>;Connect Timeout=30;";
        private string version = string.Empty;
        /// <summary>
        /// Connection and reused command for the selected language's local database; both stay null
        /// until SetupCompactEdition opens them.
        /// </summary>
        private DbConnection localTextConnection;
        private DbCommand localTextCommand;
        
        /// <summary>
        /// The English counterpart, queried when the selected language has no row for an id.
        /// </summary>
        private DbConnection localTextConnectionENG;
        private DbCommand localTextCommandENG;

        /// <summary>
        /// Shared connection for single-text central lookups and the date-filtered bulk read.
        /// </summary>
        private SqlConnection centralTextConnection;
        /// <summary>
        /// Guards both local commands, whose text and parameters are rewritten on every query.
        /// </summary>
        private object dbLock = "dbLock";
        private static TextProvider instance;
        private bool useCentralTextDB = false;
        /// <summary>
        /// Language id sent with central lookups made through GetText; GetTextENG always sends 4
        /// instead.
        /// </summary>
        private int languageInCentralTextDB = 4; // Eng
        /// <summary>
        /// When set, ids that end up with no text in GetText's local path are appended to
        /// pathToLogFile.
        /// </summary>
        private bool logNotFoundTexts = false;
        private string pathToLogFile = string.Empty;

        /// <summary>
        /// Override texts consulted first by GetText(int, string); null until LoadExtraTexts is
        /// called.
        /// </summary>
        private Dictionary<int, string> additionalTexts;

        public bool UseCentralTextDB
        {
            get
            {
                return useCentralTextDB;
            }
            set
            {
                // The result of the open attempt is not checked, so the flag becomes true even if
                // the connection did not open; lookups then go through GetTextFromCentralTextDB's
                // error handling.
                if (value)
                    ConnectToCentralTextDB();
                else
                {
                    if (centralTextConnection != null)
                    {
                        try
                        {
                            // The field is cleared only when Close succeeds, so after a failed
                            // close the old connection object remains, and ConnectToCentralTextDB
                            // reuses it unless it is Closed.
                            centralTextConnection.Close();
                            centralTextConnection = null;
                        }
                        catch
                        {
                            CSDebug.WriteTrace("Failed to close down centralTextConnection");
                        }
                    }

                    
                }
                useCentralTextDB = value;
            }
        }

        public int LanguageIdInCentralTextDB
        {
            set { languageInCentralTextDB = value; }
            get { return languageInCentralTextDB; }
        }

        public bool HasBeenInitializedWithCEDatabase { get; private set; }
        public void EnableLoggingOfNotFoundTexts(bool doEnable, string pathToLogFile)
        {
            this.logNotFoundTexts = doEnable;
            this.pathToLogFile = pathToLogFile;

            // Creates an empty file when it is absent; CreateText returns a writer, which is
            // disposed at once to release the file.
            if (!File.Exists(pathToLogFile))
            {
                File.CreateText(pathToLogFile).Dispose();
            }
        }

        /// <summary>
        /// Both GetInstance and Instance create the single instance on first use and return that
        /// same instance afterwards.
        /// </summary>
        public static TextProvider GetInstance()
        {
            if (instance == null)
                instance = new TextProvider();

            return instance;
        }

        public static TextProvider Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TextProvider();
                }

                return instance;
            }
        }

        private TextProvider()
        {
            HasBeenInitializedWithCEDatabase = false;
        }

        private bool ConnectToCentralTextDB()
        {
            try
            {
                // An existing connection is reused unless it is missing or closed; any failure to
                // open returns false instead of throwing.
                if (centralTextConnection == null || centralTextConnection.State == ConnectionState.Closed)
                {
                    centralTextConnection = new SqlConnection(centralDatabaseConnectionString);
                    centralTextConnection.Open();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SetupCompactEdition(string version, string fullPathToSDF, string fullPathToSDF_ENG, string dbPassword)
        {
            // Missing files throw, while a failure to open returns false, so callers must handle
            // both outcomes.
            if (File.Exists(fullPathToSDF) == false)
                throw new FileNotFoundException(fullPathToSDF + " not found");

            if (File.Exists(fullPathToSDF_ENG) == false)
                throw new FileNotFoundException(fullPathToSDF_ENG + " not found");

            // Running setup again, for example to switch language, first releases the previous
            // pair of connections.
            if (HasBeenInitializedWithCEDatabase)
            {
                DisconnectTextSDF();
                DisconnectTextSDFENG();
                HasBeenInitializedWithCEDatabase = false;
            }

            this.version = version;
            try
            {
                localTextConnection = DbConnectionProvider.GetCEConnection<SqlCeConnection>(fullPathToSDF, dbPassword);
                localTextConnection.Open();
                localTextCommand = localTextConnection.CreateCommand();

                localTextConnectionENG = DbConnectionProvider.GetCEConnection<SqlCeConnection>(fullPathToSDF_ENG, dbPassword);
                localTextConnectionENG.Open();
                localTextCommandENG = localTextConnectionENG.CreateCommand();

            }
            catch (Exception e)
            {
                CSDebug.WriteTrace(e.Message);
                return false;
            }

            // Set only after both connections have opened.
            HasBeenInitializedWithCEDatabase = true;

            return true;
        }

        public string GetText(string id)
        {
            int idInt;

            if (Int32.TryParse(id, out idInt))
            {
                return GetText(idInt);
            }
            else
            {
                // A non-numeric id is returned unchanged: "Start" yields "Start", while "42" looks
                // up id 42.
                return id;
            }
        }

        public string GetText(int id)
        {
            return GetText(id, "");
        }

        public string GetText(string id, string altText)
        {
            // Unlike GetText(string), int.Parse throws FormatException on a non-numeric id.
            return GetText(int.Parse(id), altText);
        }

        public string GetText(int id, string altText)
        {
            // Extra texts win over every database, including the central one.
            if (additionalTexts != null)
            {
                if (additionalTexts.ContainsKey(id))
                {
                    return additionalTexts[id];
                }
            }

            if (this.UseCentralTextDB)
            {
                // The central path bypasses the local databases and dbLock altogether.
                return GetTextFromCentralTextDB(id, altText, languageInCentralTextDB);
            }
            try
            {
                lock (dbLock)
                {
                    // Without a native database the English one answers, and an empty result
                    // becomes altText without being logged.
                    if (localTextCommand == null)
                    {
                        // GetTextENG takes dbLock again; C# locks are reentrant for the thread
                        // that holds them, so this nested call does not block.
                        string txtENG = GetTextENG(id);
                        return txtENG.Length == 0 ? altText : txtENG;
                    }

                    string text = string.Empty;
                    this.localTextCommand.CommandText = "SELECT Value FROM Texts WHERE ID=@id";
                    this.localTextCommand.Parameters.Clear();
                    this.localTextCommand.Parameters.Add(new SqlCeParameter("id", id.ToString()));

                    // Tells a missing row, which falls back to English, apart from a stored empty
                    // value, which does not.
                    bool hitInNative = true;
                    using (var reader = localTextCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            text = reader.GetString(0);
                        }
                        else
                        {
                            hitInNative = false;
                        }
                    }

                    if (!hitInNative)
                        text = GetTextENG(id);

                    // Reached when native and English both gave nothing, or when the native row
                    // was empty. For example, id 7 stored as an empty string natively yields
                    // altText even if English has a text for 7.
                    if (text.Length == 0)
                    {
                        if (this.logNotFoundTexts)
                        {
                            FileInfo fi = new FileInfo(this.pathToLogFile);
                            // AppendText adds to the end of the file, one id per line.
                            using (StreamWriter sw = fi.AppendText())
                            {
                                sw.WriteLine(id.ToString());
                                sw.Flush();
                            }

                        }
                        text = altText;
                    }

                    return text;
                }
            }
            catch 
            {
                // Any failure in the local path, including a failed log write, returns an empty
                // string rather than altText.
                return "";
            }
        }
    
        public string GetTextENG(string id)
        {
            int idInt;

            if (Int32.TryParse(id, out idInt))
            {
                return GetTextENG(idInt);
            }
            else
            {
                return id;
            }    
        }

        public string GetTextENG(int id)
        {
            if (this.UseCentralTextDB)
            {
                // Ignores LanguageIdInCentralTextDB and asks for id 4, with an empty fallback.
                return GetTextFromCentralTextDB(id, string.Empty, 4);
            }
            lock (dbLock)
            {
                string text = string.Empty;

                // Returns empty when no English database is set up; query errors are not caught
                // here and reach the caller.
                if (localTextCommandENG == null)
                    return "";

                this.localTextCommandENG.CommandText = "SELECT Value FROM Texts WHERE ID=@id";
                this.localTextCommandENG.Parameters.Clear();
                this.localTextCommandENG.Parameters.Add(new SqlCeParameter("id", id.ToString()));

                using (var reader = localTextCommandENG.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        text = reader.GetString(0);
                    }
                }

                return text;
            }
        }

        private string GetTextFromCentralTextDB(int id, string altText, int langid)
        {
            // Starts from altText, so a missing row or a failed query returns it unchanged.
            string txt = altText;
            try
            {
                SqlCommand comm = new SqlCommand("SelectByTextId", this.centralTextConnection);
                comm.CommandType = CommandType.StoredProcedure;

                comm.Parameters.Add(new SqlParameter("@text_id", id));
                comm.Parameters.Add(new SqlParameter("@language_id", langid));
                
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        txt = reader.GetString(reader.GetOrdinal("TextDescription"));
                    }
                }
            }
            catch
            {
                try
                {
                    // After a failed query, a DNS lookup tells lost connectivity, reported as a
                    // fixed marker string, apart from other errors, which still return altText.
                    Dns.GetHostEntry("centraldb.example");
                }
                catch
                {
                    return "CONNECTION TO CENTRALDB LOST!";
                }
            }

            return txt;
        }

        public Dictionary<int, string> GetTextsAndIDs(string searchFor, bool exactSearch)
        {
            Dictionary<int, string> dic = new Dictionary<int,string>();

            try
            {
                lock (dbLock)
                {
                    // Searches only the native database; results are keyed by the ID in column 0,
                    // with the Value from column 1.
                    this.localTextCommand.Parameters.Clear();
                    if (exactSearch)
                    {
                        this.localTextCommand.CommandText = "SELECT * FROM Texts WHERE Value = @search";
                        this.localTextCommand.Parameters.Add(new SqlCeParameter("search", searchFor ?? string.Empty));
                    }
                    else
                    {
                        this.localTextCommand.CommandText = "SELECT * FROM Texts WHERE Value LIKE @search";
                        // Substring match: "abc" becomes "%abc%", and a null search becomes "%%"
                        // and matches every row.
                        this.localTextCommand.Parameters.Add(new SqlCeParameter("search", "%" + searchFor + "%"));
                    }

                    using (var reader = localTextCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            dic.Add(reader.GetInt32(0), reader.GetString(1));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Errors, including a native database that was never set up, are only traced, so
                // the caller gets whatever was read before the failure, possibly nothing.
                CSDebug.WriteTrace(e.Message);
            }

            return dic;
        }

        public Dictionary<int, string> GetAllTextsFromTheEntireDatabase(int language_id, bool centralDB, bool includeDevelopmentTexts)
        {
            Dictionary<int, string> dic = new Dictionary<int, string>();
            if (centralDB)
            {
                try
                {
                    using (SqlConnection conn = new SqlConnection(centralDatabaseConnectionString))
                    {
                        conn.Open();
                        // Each call opens and closes its own connection instead of using the
                        // shared one.
                        string procedureName = "PocketPcGetTexts";
                        
                        if(includeDevelopmentTexts)
                            procedureName = "GetTextsOnLanguage_IncludingDevelopmentTexts";

                        using (SqlCommand comm = new SqlCommand(procedureName, conn))
                        {
                            comm.CommandType = CommandType.StoredProcedure;
                            comm.Parameters.Add(new SqlParameter("@language_id", language_id));
                            using (SqlDataReader sdr = comm.ExecuteReader())
                            {
                                while (sdr.Read())
                                {
                                    // Add throws on a repeated id, and the catch below treats that
                                    // like any other failure.
                                    dic.Add(sdr.GetInt32(0), sdr.GetString(1));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // If the name resolves, the original error is rethrown.
                    try
                    {
                        Dns.GetHostEntry("textserver.example");
                    }
                    catch
                    {
                        throw new Exception("textserver.example NOT ACCESSABLE!");
                    }
                    throw e;
                }
            }
            else
            {
                lock (dbLock)
                {
                    DbCommand comm = localTextCommand;
                    // Local reads choose the database by id alone: 4 reads the English file, and
                    // any other id reads the native file whatever its language;
                    // includeDevelopmentTexts has no effect here.
                    if(language_id == 4)
                    {
                        comm = localTextCommandENG;
                    }
                
                    // Not wrapped in a try, so errors from the local read reach the caller.
                    comm.CommandText = "SELECT * FROM Texts";

                    using (var reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            dic.Add(reader.GetInt32(0), reader.GetString(1));
                        }
                    }
                }
            }

            return dic;
        }

        public Dictionary<int, string> GetAllTextsFromTheEntireDatabase(int language_id, bool centralDB, bool includeDevelopmentTexts, DateTime afterThisDate)
        {
            Dictionary<int, string> dic = new Dictionary<int, string>();
            if (centralDB)
            {
                try
                {
                    // Reuses the shared central connection, opening a new one only when none
                    // exists.
                    if(centralTextConnection == null)
                    {
                        centralTextConnection = new SqlConnection(centralDatabaseConnectionString);
                        centralTextConnection.Open();
                    }
                    string procedureName = "GetTextResources"; 

                    if (includeDevelopmentTexts)
                        procedureName = "GetTextResources_IncludingDevelopmentTexts";

                    using (SqlCommand comm = new SqlCommand(procedureName, centralTextConnection))
                    {
                        comm.CommandType = CommandType.StoredProcedure;
                        comm.Parameters.Add(new SqlParameter("@LanguageId", language_id));

                        // A year matching GetLastGenerationDate's fallback sends a null filter, so
                        // passing that method's fallback result requests texts without a date
                        // restriction.
                        if (afterThisDate.Year == 1980)
                        {
                            comm.Parameters.Add(new SqlParameter("@dateFilter", DBNull.Value));
                        }
                        else
                        {
                            comm.Parameters.Add(new SqlParameter("@dateFilter", afterThisDate));
                        }

                        using (SqlDataReader sdr = comm.ExecuteReader())
                        {
                            while (sdr.Read())
                            {
                                dic.Add(sdr.GetInt32(0), sdr.GetString(1));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        Dns.GetHostEntry("textserver.example");
                    }
                    catch
                    {
                        throw new Exception("textserver.example NOT ACCESSABLE!");
                    }
                    throw e;
                }
            }
            else
            {
                CSDebug.WriteTrace("Not a good idea...");
                // Local databases have no date filter, so this falls back to the full local read
                // and ignores afterThisDate.
                return GetAllTextsFromTheEntireDatabase(language_id, centralDB, includeDevelopmentTexts);
            }

            return dic;
        }

        /// <summary>
        /// Disposes the native command and connection but leaves the fields set;
        /// SetupCompactEdition assigns new ones.
        /// </summary>
        public void DisconnectTextSDF()
        {
            if (localTextCommand != null)
                localTextCommand.Dispose();
            if (localTextConnection != null)
            {
                localTextConnection.Close();
                localTextConnection.Dispose();
            }
            
        }

        public void DisconnectTextSDFENG()
        {
            if (localTextCommandENG != null)
                localTextCommandENG.Dispose();
            if (localTextConnectionENG != null)
            {
                localTextConnectionENG.Close();
                localTextConnectionENG.Dispose();            
            }
        }

        /// <summary>
        /// Releases both local databases and the central connection, each only if it exists.
        /// </summary>
        public void Dispose()
        {
            if(localTextCommand != null)
                localTextCommand.Dispose();
            if(localTextConnection != null)
            {
                localTextConnection.Close();
                localTextConnection.Dispose();
            }
            if (localTextCommandENG != null)
                localTextCommandENG.Dispose();
            if (localTextConnectionENG != null)
            {
                localTextConnectionENG.Close();
                localTextConnectionENG.Dispose();
            }
            if (centralTextConnection != null)
            {
                centralTextConnection.Close();
                centralTextConnection.Dispose();
            }
        }

        public List<Language> GetAllLanguagesFromCentralDB()
        {
            List<Language> listlangs = new List<Language>();
            using (SqlConnection conn = new SqlConnection(centralDatabaseConnectionString))
            {
                conn.Open();

                using (SqlCommand comm = new SqlCommand("LanguageSelect", conn))
                {
                    comm.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader sdr = comm.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            // Column 0 is the language id; the code and display name come from
                            // named columns, and the three paths are left empty.
                            listlangs.Add(new Language(sdr["LanguageShort"].ToString(), sdr.GetInt32(0), sdr["Language"].ToString(), "", "", ""));
                        }
                    }
                }
            }

            return listlangs;
        }
        public Dictionary<int, string> GetTestiska()
        {
            Dictionary<int, string> texts = new Dictionary<int, string>();
            using (SqlConnection conn = new SqlConnection(centralDatabaseConnectionString))
            {
                conn.Open();
                using (SqlCommand comm = new SqlCommand("GetTestiska", conn))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    // Allows up to 300 seconds, the unit of SqlCommand timeouts, for this
                    // procedure.
                    comm.CommandTimeout = 300;
                    using (SqlDataReader sdr = comm.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            // Repeated ids keep the first row read instead of throwing.
                            if (!(texts.ContainsKey(sdr.GetInt32(0))))
                                texts.Add(sdr.GetInt32(0), sdr.GetString(1));
                        }
                    }
                }
            }
            return texts;
        }

        public void LoadExtraTexts(Dictionary<int, string> additionalTexts)
        {
            // Stores the caller's dictionary itself, so later changes to it show up in lookups,
            // and passing null turns the overrides off. Only GetText(int, string) and the
            // overloads that route through it consult this dictionary.
            this.additionalTexts = additionalTexts;
        }
    }
}
