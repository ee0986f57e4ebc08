/*
 * Tests the local text store end to end against real SQL Server Compact files built in a fresh
 * temporary folder per test instance. Databases are created through TextDBCreator and then either
 * read back directly with SQL or opened through the process-wide TextProvider. The tests cover
 * lookup fallbacks, searching and thread use, then Language installation and sorting and CSDebug
 * level filtering. Because the provider is shared, each test must call SetupCompactEdition itself,
 * and Dispose clears any extra texts it loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Data.SqlServerCe;
using MelbeBex.Common;
using MelbeBex.Common.External.Text;
using Xunit;

// TextProvider is one instance for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelbeBex.Common.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder and runs Dispose
    /// afterwards.
    /// </summary>
    public class LocalTextTests : IDisposable
    {
        /// <summary>
        /// Every database in these tests is created and opened with this one password; only the
        /// wrong-password check uses another.
        /// </summary>
        private const string Password = "pw";
        /// <summary>
        /// A new GUID per instance keeps files from separate tests apart under one shared parent
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "MelbeBexTests", Guid.NewGuid().ToString("N"));

        public LocalTextTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            // Passing null clears extra texts loaded by a test so the next test's lookups fall
            // through to the databases.
            TextProvider.Instance.LoadExtraTexts(null);
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Every database made here is stamped with release "1.0"; tableDirect picks which write
        /// path the creator uses.
        /// </summary>
        private string Create(string name, Dictionary<int, string> values, bool tableDirect = false)
        {
            string path = Path.Combine(this.folder, name);
            TextDBCreator.CreateCeDatabase(path, "1.0", values, tableDirect, Password);
            return path;
        }

        private static string ConnectionString(string path)
        {
            // Same connection format as the provider uses, so direct reads see exactly what
            // TextDBCreator wrote.
            return "Data Source=" + path + "; Encrypt = TRUE; Password=" + Password;
        }

        /// <summary>
        /// Columns 0 and 1 must be an int and a string; a repeated value in column 0 makes Add
        /// throw, so this also checks that IDs are unique.
        /// </summary>
        private static Dictionary<int, string> ReadAll(string path, string sql = "SELECT ID, Value FROM Texts")
        {
            Dictionary<int, string> rows = new Dictionary<int, string>();
            using (SqlCeConnection conn = new SqlCeConnection(ConnectionString(path)))
            {
                conn.Open();
                SqlCeCommand comm = conn.CreateCommand();
                comm.CommandText = sql;
                using (SqlCeDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(reader.GetInt32(0), reader.GetString(1));
                }
            }
            return rows;
        }

        /// <summary>
        /// The command path trims trailing spaces from values, while the table-direct path stores
        /// them unchanged.
        /// </summary>
        [Theory]
        [InlineData(false, "Start")]
        [InlineData(true, "Start  ")]
        public void CreateCeDatabase_WritesTextsTrimmedOnlyOnTheCommandPath(bool tableDirect, string expected)
        {
            string path = Create("T.sdf", new Dictionary<int, string> { { 1, "Start  " }, { 2, "Stop" } }, tableDirect);

            Dictionary<int, string> rows = ReadAll(path);
            Assert.Equal(expected, rows[1]);
            Assert.Equal("Stop", rows[2]);
        }

        [Fact]
        public void CreateCeDatabase_RejectsTextsOf4000Characters()
        {
            // 3999 characters is accepted, so the limit is exactly 4000.
            Create("Ok.sdf", new Dictionary<int, string> { { 1, new string('x', 3999) } });
            Exception e = Assert.Throws<Exception>(() => Create("Long.sdf", new Dictionary<int, string> { { 1, new string('x', 4000) } }));
            Assert.Equal("Texts are too long! ntext column needed", e.Message);
        }

        [Fact]
        public void UpdateCeDatabase_OverwritesInsertsAndKeepsTheRest()
        {
            string path = Create("U.sdf", new Dictionary<int, string> { { 1, "One" }, { 2, "Two" } });

            // ID 2 is overwritten, ID 3 is added and ID 1 is untouched; the trailing space on
            // "Zwei " shows that updates trim too.
            TextDBCreator.UpdateCeDatabase(path, Password, "1.1", new Dictionary<int, string> { { 2, "Zwei " }, { 3, "Drei" } });

            Assert.Equal(new Dictionary<int, string> { { 1, "One" }, { 2, "Zwei" }, { 3, "Drei" } }, ReadAll(path));
            // Two Information rows, the newer one for release 1.1.
            Assert.Equal("1.1", ReadAll(path, "SELECT COUNT(*), MAX(Release) FROM Information")[2]);
        }

        [Fact]
        public void GetLastGenerationDate_GivesTheDayOfTheLastRowOr1980()
        {
            string path = Create("G.sdf", new Dictionary<int, string> { { 1, "One" } });

            // The result is compared with DateTime.Today, so only the day of the last write
            // counts, not the time.
            Assert.Equal(DateTime.Today, TextDBCreator.GetLastGenerationDate(ConnectionString(path)));
            // A file that does not exist gives the 1980-01-01 default rather than an error.
            Assert.Equal(new DateTime(1980, 1, 1), TextDBCreator.GetLastGenerationDate(ConnectionString(Path.Combine(this.folder, "None.sdf"))));
        }

        [Fact]
        public void SetupCompactEdition_OpensOnlyExistingFilesWithTheirPassword()
        {
            string eng = Create("ENG.sdf", new Dictionary<int, string> { { 1, "One" } });
            // A plain text file with an .sdf name stands in for a file that exists but is not a
            // database.
            string notADatabase = Path.Combine(this.folder, "Text.sdf");
            File.WriteAllText(notADatabase, "no database");
            TextProvider provider = TextProvider.Instance;

            // A missing language file throws, while a wrong password or an unreadable file only
            // returns false.
            Assert.Throws<FileNotFoundException>(() => provider.SetupCompactEdition("1", Path.Combine(this.folder, "None.sdf"), eng, Password));
            Assert.False(provider.SetupCompactEdition("1", eng, eng, "wrong"));
            Assert.False(provider.SetupCompactEdition("1", notADatabase, eng, Password));
            Assert.True(provider.SetupCompactEdition("1", eng, eng, Password));
            Assert.True(provider.HasBeenInitializedWithCEDatabase);
        }

        [Fact]
        public void GetText_LooksInExtraTextsThenLanguageThenEnglishThenAltText()
        {
            string eng = Create("ENG.sdf", new Dictionary<int, string> { { 1, "One" }, { 2, "Two" }, { 3, "Three" } });
            string swe = Create("SWE.sdf", new Dictionary<int, string> { { 1, "Ett" }, { 2, "Två" } });
            string log = Path.Combine(this.folder, "notfound.log");
            TextProvider provider = TextProvider.Instance;
            // The arguments are the language database first, then the English one.
            Assert.True(provider.SetupCompactEdition("1", swe, eng, Password));
            provider.LoadExtraTexts(new Dictionary<int, string> { { 1, "Extra" } });
            provider.EnableLoggingOfNotFoundTexts(true, log);

            // ID 1 is in all three sources, so extra texts win over Swedish and English.
            Assert.Equal("Extra", provider.GetText(1, "alt"));
            // The string overload parses "2" as an ID, while "Hello" below is not an ID and is
            // returned as given.
            Assert.Equal("Två", provider.GetText("2"));
            Assert.Equal("Three", provider.GetText(3, "alt"));
            // ID 4 is in no source, so the alternative text is returned and the ID is logged.
            Assert.Equal("alt", provider.GetText(4, "alt"));
            Assert.Equal("Hello", provider.GetText("Hello"));
            Assert.Equal("Two", provider.GetTextENG(2));
            // Logging is switched off before reading the file, so the log must hold only "4" and
            // nothing for "Hello".
            provider.EnableLoggingOfNotFoundTexts(false, log);
            Assert.Equal(new[] { "4" }, File.ReadAllLines(log));
        }

        [Fact]
        public void GetTextsAndIDs_SearchesExactlyOrWithLike()
        {
            string eng = Create("ENG.sdf", new Dictionary<int, string> { { 1, "Start engine" }, { 2, "Stop engine" }, { 3, "Start" } });
            TextProvider provider = TextProvider.Instance;
            Assert.True(provider.SetupCompactEdition("1", eng, eng, Password));

            // Exact search ignores case but matches the whole text, so "Start engine" is not
            // returned.
            Assert.Equal(new Dictionary<int, string> { { 3, "Start" } }, provider.GetTextsAndIDs("start", true));
            // A non-exact search matches inside the text, again ignoring case.
            Assert.Equal(new[] { 1, 2 }, provider.GetTextsAndIDs("ENGINE", false).Keys);
            // GetText on other threads uses the same command.
            Parallel.For(0, 2000, i =>
            {
                // Even and odd iterations alternate between lookup and search so the two calls
                // overlap on different threads.
                if (i % 2 == 0)
                    Assert.Equal("Start", provider.GetText(3, "alt"));
                else
                    Assert.Equal(new[] { 1, 2 }, provider.GetTextsAndIDs("ENGINE", false).Keys);
            });
        }

        [Fact]
        public void GetAllTextsFromTheEntireDatabase_ReadsEnglishForLanguage4()
        {
            string eng = Create("ENG.sdf", new Dictionary<int, string> { { 1, "One" }, { 2, "Two" } });
            string swe = Create("SWE.sdf", new Dictionary<int, string> { { 1, "Ett" } });
            TextProvider provider = TextProvider.Instance;
            Assert.True(provider.SetupCompactEdition("1", swe, eng, Password));

            // Language 4 reads the English database, which is why both English rows come back
            // instead of the one Swedish row.
            Assert.Equal(new Dictionary<int, string> { { 1, "One" }, { 2, "Two" } }, provider.GetAllTextsFromTheEntireDatabase(4, false, false));
            // Language 7 reads the Swedish database; today's date as the last argument still
            // returns the row written today.
            Assert.Equal(new Dictionary<int, string> { { 1, "Ett" } }, provider.GetAllTextsFromTheEntireDatabase(7, false, false, DateTime.Today));
            // GetText on other threads uses the same command.
            Parallel.For(0, 2000, i =>
            {
                // Lookups overlap with full reads here the same way as with searches in the
                // previous test.
                if (i % 2 == 0)
                    Assert.Equal("Ett", provider.GetText(1, "alt"));
                else
                    Assert.Equal(new Dictionary<int, string> { { 1, "Ett" } }, provider.GetAllTextsFromTheEntireDatabase(7, false, false));
            });
        }

        [Fact]
        public void Language_InstallsItsSdfAndSortsByNameDescending()
        {
            string source = Path.Combine(this.folder, "source");
            string installed = Path.Combine(this.folder, "installed");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(installed);
            File.WriteAllText(Path.Combine(source, "SWE.sdf"), "swedish");
            // The last two arguments are the folder the .sdf is installed from and the folder it
            // is copied to.
            Language swedish = new Language("SWE", 7, "Svenska", "", source, installed);
            Language german = new Language("GER", 3, "Deutsch", "", source, installed);

            // Only Swedish has a source file, so it alone can be installed.
            Assert.True(swedish.Installable);
            Assert.False(german.Installable);
            Assert.False(swedish.Installed);
            swedish.InstallLanguage();
            Assert.True(swedish.Installed);
            // The installed copy keeps the source contents.
            Assert.Equal("swedish", File.ReadAllText(Path.Combine(installed, "SWE.sdf")));

            List<Language> languages = new List<Language> { german, swedish, new Language("ENG", 4, "English", "", source, installed) };
            languages.Sort();
            // Join uses each Language's string form, which is its display name, and the order is
            // descending by name.
            Assert.Equal("Svenska English Deutsch", string.Join(" ", languages));
        }

        [Fact]
        public void CSDebug_WritesOnlyLevelsAtOrBelowTheCurrentOne()
        {
            // The listener writes into memory so the test can inspect what CSDebug sent to Trace.
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                CSDebug.CurrentLogLevel = CSDebug.LogLevels.Normal;
                // Low is at or below Normal and is written; High is above it and is dropped.
                CSDebug.WriteLine("shown", CSDebug.LogLevels.Low);
                CSDebug.WriteLine("hidden", CSDebug.LogLevels.High);
                CSDebug.WriteTrace("traced");
                // Flush before removing the listener so buffered output reaches the StringWriter.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // WriteLine prefixes each message with the calling class and method name in brackets.
            Assert.Contains("[LocalTextTests.CSDebug_WritesOnlyLevelsAtOrBelowTheCurrentOne] shown", output.ToString());
            Assert.DoesNotContain("hidden", output.ToString());
            Assert.Contains("traced", output.ToString());
        }
    }
}
