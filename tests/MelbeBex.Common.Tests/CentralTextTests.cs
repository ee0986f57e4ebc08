/*
 * Tests TextProvider against a local text server fed from a temporary data file. One fixture per
 * test class starts the server and ends it afterwards. Each test works on the shared TextProvider
 * singleton, so a test that switches on the central database or changes its language sets them
 * back in a finally block. A separate class runs with no server listening and checks how lookups
 * report the lost connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MelbeBex.Common.External.Text;
using Xunit;

namespace MelbeBex.Common.Tests
{
    /// <summary>
    /// Runs the stand-in text server on a data file for the tests of one class, then ends it.
    /// textserver.example must point at 127.0.0.1 (.ci/run adds the hosts line).
    /// </summary>
    public class TextServerFixture : IDisposable
    {
        private readonly Process server;
        private readonly string data = Path.GetTempFileName();

        public TextServerFixture()
        {
            // Text 1 exists in both languages. Text 2 exists only in Swedish and is marked as a
            // development text. Text 3 is the Swedish text changed last.
            File.WriteAllLines(this.data, new[]
            {
                "language\t4\tENG\tEnglish",
                "language\t7\tSWE\tSvenska",
                "text\t1\t4\t2026-01-10\t0\tStart",
                "text\t1\t7\t2026-03-01\t0\tStarta",
                "text\t2\t7\t2026-01-05\t1\tUtveckling",
                "text\t3\t7\t2026-05-01\t0\tStopp",
            });
            this.server = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "TextServer.dll"), this.data },
                RedirectStandardOutput = true
            });
            // ReadLine blocks until the server has loaded the file and started listening, since it
            // prints this line only after both.
            Assert.StartsWith("TextServer:", this.server.StandardOutput.ReadLine());

            // A connection error from an earlier test keeps SqlClient's pool failing for a while.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // The filter on the catch lets the 61st failure through, so a server that
                    // never answers fails the fixture after about a minute.
                    TextProvider.Instance.GetAllTextsFromTheEntireDatabase(4, true, false);
                    break;
                }
                catch when (tries < 60)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        public void Dispose()
        {
            // The singleton outlives this class, so the central database is switched off before
            // the server goes away.
            TextProvider.Instance.UseCentralTextDB = false;
            this.server.Kill();
            this.server.WaitForExit();
            // Pooled connections to the killed server are dropped so that later tests open new
            // ones.
            SqlConnection.ClearAllPools();
            File.Delete(this.data);
        }
    }

    public class CentralTextTests : IClassFixture<TextServerFixture>
    {
        private readonly TextProvider provider = TextProvider.Instance;

        [Fact]
        public void GetText_ReadsTheSelectedLanguageOrEnglishFromTheCentralDatabase()
        {
            this.provider.UseCentralTextDB = true;
            this.provider.LanguageIdInCentralTextDB = 7;
            try
            {
                // Language 7 holds text 1, so the Swedish text comes back. Text 9 is in no
                // language, so the next call gives the altText, and GetTextENG reads language 4.
                Assert.Equal("Starta", this.provider.GetText(1, "alt"));
                Assert.Equal("alt", this.provider.GetText(9, "alt"));
                Assert.Equal("Start", this.provider.GetTextENG(1));
            }
            finally
            {
                this.provider.UseCentralTextDB = false;
                this.provider.LanguageIdInCentralTextDB = 4;
            }
        }

        [Fact]
        public void GetAllTextsFromTheEntireDatabase_LeavesOutDevelopmentTextsUnlessAsked()
        {
            // Text 2 is a development text, so only the third argument being true brings it in.
            // The keys keep the file's order because the server returns rows in that order.
            Assert.Equal(new[] { 1, 3 }, this.provider.GetAllTextsFromTheEntireDatabase(7, true, false).Keys);
            Assert.Equal(new[] { 1, 2, 3 }, this.provider.GetAllTextsFromTheEntireDatabase(7, true, true).Keys);
        }

        [Fact]
        public void GetAllTextsFromTheEntireDatabase_WithADateGivesTextsChangedAfterItOrAllFor1980()
        {
            // The server keeps only texts changed strictly after the date. Text 1 in Swedish was
            // changed on that very day and is left out, so only text 3 remains.
            Assert.Equal(new Dictionary<int, string> { { 3, "Stopp" } },
                this.provider.GetAllTextsFromTheEntireDatabase(7, true, false, new DateTime(2026, 3, 1)));
            Assert.Equal(new[] { 1, 2, 3 }, this.provider.GetAllTextsFromTheEntireDatabase(7, true, true, new DateTime(1980, 1, 1)).Keys);
        }

        [Fact]
        public void GetAllLanguagesFromCentralDB_ListsEveryLanguage()
        {
            List<Language> languages = this.provider.GetAllLanguagesFromCentralDB();

            // The expected strings take Language's ToString to give the language's name.
            Assert.Equal(new[] { "ENG 4 English", "SWE 7 Svenska" }, languages.Select(l => l.Code + " " + l.LanguageId + " " + l));
            // More calls than SqlClient's pool holds connections.
            for (int i = 0; i < 101; i++)
                Assert.Equal(2, this.provider.GetAllLanguagesFromCentralDB().Count);
        }

        [Fact]
        public void GetTestiska_KeepsTheFirstTextOfEachId()
        {
            // GetTestiska gets every language's rows in file order, so id 1 arrives first as
            // "Start" and then as "Starta", and the first one is kept.
            Assert.Equal(new Dictionary<int, string> { { 1, "Start" }, { 2, "Utveckling" }, { 3, "Stopp" } }, this.provider.GetTestiska());
            for (int i = 0; i < 101; i++)
                Assert.Equal(3, this.provider.GetTestiska().Count);
        }
    }

    public class CentralTextWithoutServerTests
    {
        [Fact]
        public void CentralJobs_ReportTheLostServer()
        {
            TextProvider provider = TextProvider.Instance;
            provider.UseCentralTextDB = true;
            try
            {
                // With nothing listening, GetText returns the lost-connection message as its text,
                // while GetAllTextsFromTheEntireDatabase lets the SqlException through.
                Assert.Equal("CONNECTION TO CENTRALDB LOST!", provider.GetText(1, "alt"));
            }
            finally
            {
                provider.UseCentralTextDB = false;
            }
            // textserver.example resolves, so the connection error itself comes through.
            Assert.Throws<SqlException>(() => provider.GetAllTextsFromTheEntireDatabase(4, true, false));
        }
    }
}
