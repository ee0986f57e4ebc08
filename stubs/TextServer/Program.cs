// Stand-in for the central SQL Server text database (database TextManager on instance
// LABSQLSERVER). It answers the SQL Server Browser request for that instance on UDP 1434 and
// serves, over just enough of the TDS protocol for SqlClient, the seven stored procedures that
// TextProvider calls. Their results are computed from a tab-separated data file:
//   language <tab> id <tab> short name <tab> name
//   text <tab> text id <tab> language id <tab> date changed <tab> development text (0/1) <tab> text
// Blank lines and lines starting with # are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TextServer
{
    public class Language
    {
        public int Id;
        public string Short;
        public string Name;
    }

    public class Text
    {
        public int Id;
        public int LanguageId;
        public DateTime Changed;
        public bool Development;
        public string Value;
    }

    public static class Program
    {
        public const string InstanceName = "LABSQLSERVER";

        public static List<Language> Languages = new List<Language>();
        public static List<Text> Texts = new List<Text>();

        /// <summary>
        /// TextServer DATAFILE [TCPPORT]: serves the file on 127.0.0.1 until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: TextServer DATAFILE [TCPPORT]");
                Environment.Exit(2);
            }
            Load(args[0]);

            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() => AnswerBrowser(browser, port)) { IsBackground = true }.Start();

            Console.WriteLine("TextServer: instance " + InstanceName + " on 127.0.0.1 port " + port + ", "
                + Languages.Count + " languages, " + Texts.Count + " texts");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
            }
        }

        private static void Load(string path)
        {
            foreach (string line in File.ReadLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split('\t');
                if (f[0] == "language" && f.Length == 4)
                    Languages.Add(new Language { Id = int.Parse(f[1]), Short = f[2], Name = f[3] });
                else if (f[0] == "text" && f.Length >= 6)
                    Texts.Add(new Text
                    {
                        Id = int.Parse(f[1]),
                        LanguageId = int.Parse(f[2]),
                        Changed = DateTime.Parse(f[3], CultureInfo.InvariantCulture),
                        Development = f[4] == "1",
                        Value = string.Join("\t", f.Skip(5))
                    });
                else
                    throw new FormatException("Not a language or text line: " + line);
            }
        }

        /// <summary>
        /// SQL Server Browser: a CLNT_UCAST_INST request (0x04, the instance name, 0x00) for this
        /// instance is answered with SVR_RESP (0x05, the length, the instance's description).
        /// </summary>
        private static void AnswerBrowser(UdpClient browser, int port)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = browser.Receive(ref from);
                if (request.Length < 2 || request[0] != 0x04)
                    continue;
                string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                if (!instance.Equals(InstanceName, StringComparison.OrdinalIgnoreCase))
                    continue;

                byte[] data = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;" + InstanceName
                    + ";IsClustered;No;Version;16.0.1000.6;tcp;" + port + ";;");
                byte[] answer = new byte[3 + data.Length];
                answer[0] = 0x05;
                answer[1] = (byte)data.Length;
                answer[2] = (byte)(data.Length >> 8);
                data.CopyTo(answer, 3);
                browser.Send(answer, answer.Length, from);
            }
        }

        /// <summary>
        /// Runs a stored procedure on the loaded data. Each result is the column names and the rows.
        /// </summary>
        public static ResultSet Execute(string procedure, Dictionary<string, object> parameters)
        {
            switch (procedure.ToLowerInvariant())
            {
                case "selectbytextid":
                    return Texts.Where(t => t.Id == (int)parameters["@text_id"] && t.LanguageId == (int)parameters["@language_id"])
                        .Take(1).Select(t => new object[] { t.Value }).ToResult("TextDescription");
                case "pocketpcgettexts":
                    return TextsOf((int)parameters["@language_id"], false, null);
                case "gettextsonlanguage_includingdevelopmenttexts":
                    return TextsOf((int)parameters["@language_id"], true, null);
                case "gettextresources":
                    return TextsOf((int)parameters["@languageid"], false, parameters["@datefilter"] as DateTime?);
                case "gettextresources_includingdevelopmenttexts":
                    return TextsOf((int)parameters["@languageid"], true, parameters["@datefilter"] as DateTime?);
                case "languageselect":
                    return Languages.Select(l => new object[] { l.Id, l.Short, l.Name }).ToResult("LanguageId", "LanguageShort", "Language");
                case "gettestiska":
                    return Texts.Select(t => new object[] { t.Id, t.Value }).ToResult("TextId", "TextDescription");
                default:
                    throw new KeyNotFoundException("Could not find stored procedure '" + procedure + "'.");
            }
        }

        private static ResultSet TextsOf(int language, bool includeDevelopment, DateTime? changedAfter)
        {
            return Texts.Where(t => t.LanguageId == language && (includeDevelopment || !t.Development)
                    && (changedAfter == null || t.Changed > changedAfter.Value))
                .Select(t => new object[] { t.Id, t.Value }).ToResult("TextId", "TextDescription");
        }

        private static ResultSet ToResult(this IEnumerable<object[]> rows, params string[] columns)
        {
            return new ResultSet(columns, rows);
        }
    }

    public class ResultSet
    {
        public string[] Columns;
        public List<object[]> Rows;

        public ResultSet(string[] columns, IEnumerable<object[]> rows)
        {
            this.Columns = columns;
            this.Rows = rows.ToList();
        }
    }
}
