/*
 * Creates an English text database holding texts 1 and 2 and a Swedish one holding only text 1,
 * both under version "1.0" and one password. It then opens them through the shared TextProvider
 * instance and prints three lookups. The databases must exist before SetupCompactEdition is
 * called, and the provider is disposed only after the last lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelbeBex.Common.External.Text;

namespace TextExample
{
    /// <summary>
    /// Builds an English and a Swedish text database, then looks texts up through TextProvider.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TextExample");
            Directory.CreateDirectory(folder);
            string eng = Path.Combine(folder, "ENG.sdf");
            string swe = Path.Combine(folder, "SWE.sdf");

            TextDBCreator.CreateCeDatabase(eng, "1.0", new Dictionary<int, string> { { 1, "Start" }, { 2, "Stop" } }, false, "secret");
            TextDBCreator.CreateCeDatabase(swe, "1.0", new Dictionary<int, string> { { 1, "Starta" } }, true, "secret");

            TextProvider texts = TextProvider.Instance;
            // The Swedish path comes before the English one, and the version must match the one
            // the databases were created with; a false result stops the program here.
            if (!texts.SetupCompactEdition("1.0", swe, eng, "secret"))
                throw new Exception("The text databases could not be opened");

            // Text 1 exists in Swedish. The labels on the next two lines expect text 2, which only
            // the English database holds, to come from English, and text 3, which neither holds,
            // to give the altText.
            Console.WriteLine("1 in Swedish: " + texts.GetText(1, "?"));
            Console.WriteLine("2 from English: " + texts.GetText(2, "?"));
            Console.WriteLine("3 from altText: " + texts.GetText(3, "no text 3"));
            texts.Dispose();
        }
    }
}
