// Stand-in for the Azure Table service, for tests and the example: it holds one account's tables
// in memory, loaded from CSV files, and answers the Atom queries that the storage client sends.
// Usage: TableService.exe "<connection string>" <Table.csv>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TableService
{
    public class TableService
    {
        private const string Value = @"'((?:[^']|'')*)'";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        private readonly Dictionary<string, List<Dictionary<string, string>>> _tables =
            new Dictionary<string, List<Dictionary<string, string>>>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _account;
        private readonly byte[] _key;

        public TableService(string connectionString)
        {
            var settings = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
            _account = settings["AccountName"];
            _key = Convert.FromBase64String(settings["AccountKey"]);
            _listener.Prefixes.Add(settings["TableEndpoint"].TrimEnd('/') + "/");
        }

        public static void Main(string[] args)
        {
            var service = new TableService(args[0]);
            foreach (string file in args.Skip(1))
            {
                service.Load(Path.GetFileNameWithoutExtension(file), File.OpenText(file));
            }
            service.Start();
            Console.WriteLine("Listening on " + service._listener.Prefixes.First());
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Reads a table from CSV: a header row of property names, then one entity a row.
        /// </summary>
        public void Load(string table, TextReader csv)
        {
            string[] names = csv.ReadLine().Split(',');
            var rows = new List<Dictionary<string, string>>();
            for (string line = csv.ReadLine(); !string.IsNullOrWhiteSpace(line); line = csv.ReadLine())
            {
                string[] values = line.Split(',');
                rows.Add(names.Select((name, i) => new { name, i }).ToDictionary(c => c.name.Trim(), c => values[c.i].Trim()));
            }
            _tables[table] = rows;
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(result); }
            catch (ObjectDisposedException) { return; }
            catch (HttpListenerException) { return; }
            _listener.BeginGetContext(OnRequest, null);
            using (HttpListenerResponse response = context.Response)
            {
                XElement body = Answer(context.Request, response);
                if (body == null) { return; }
                response.ContentType = "application/atom+xml;charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private XElement Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.RawUrl.Split('?')[0];
            string authorization;
            using (var hmac = new HMACSHA256(_key))
            {
                authorization = "SharedKeyLite " + _account + ":" + Convert.ToBase64String(hmac.ComputeHash(
                    Encoding.UTF8.GetBytes(request.Headers["x-ms-date"] + "\n/" + _account + path)));
            }
            // Only the signature is compared here, while the real service also rejects a request
            // whose date is more than about fifteen minutes off.
            if (request.Headers["Authorization"] != authorization)
            {
                // The failures here send a status with an empty body, where the real service adds
                // an XML error body.
                response.StatusCode = 403;
                return null;
            }

            Match target = Regex.Match(Uri.UnescapeDataString(path), @"/(\w+)\((.*)\)$");
            List<Dictionary<string, string>> rows;
            if (!target.Success || !_tables.TryGetValue(target.Groups[1].Value, out rows))
            {
                response.StatusCode = 404;
                return null;
            }

            // Each clause becomes a test of one entity; the rest must be clauses joined by "and".
            var tests = new List<Func<Dictionary<string, string>, bool>>();
            MatchEvaluator clause = m =>
            {
                string name = m.Groups[1].Value, op = m.Groups[2].Value;
                string value = m.Groups[3].Value.Replace("''", "'");
                // Every value is compared as a string in ordinal order, so numbers order as text:
                // "10" sorts before "9". The real service compares typed properties by their type.
                tests.Add(row => row.ContainsKey(name) && (op == "ge" ? string.CompareOrdinal(row[name], value) >= 0
                    : op == "lt" ? string.CompareOrdinal(row[name], value) < 0 : row[name] == value));
                return "x";
            };
            // Like the Table service, no string functions such as startswith: comparisons only.
            string pattern = @"(\w+)(?: (eq|ge|lt) |=)" + Value;
            string keys = Regex.Replace(target.Groups[2].Value, pattern, clause);
            string filter = Regex.Replace(request.QueryString["$filter"] ?? "", pattern, clause);
            if (!Regex.IsMatch(keys, @"^( *x *(,|$))*$") || !Regex.IsMatch(filter.Replace("(", "").Replace(")", ""), @"^( *x *(and|$))*$"))
            {
                response.StatusCode = 400;
                return null;
            }
            int top;
            var found = rows.Where(row => tests.All(test => test(row)));
            if (int.TryParse(request.QueryString["$top"], out top)) { found = found.Take(top); }

            string feed = request.Url.GetLeftPart(UriPartial.Path);
            // Properties go out without m:type attributes, so each value reads as a string, and no
            // etag or continuation token is sent. The real service types each property and pages
            // large results.
            var entries = found.Select(row => new XElement(Atom + "entry",
                new XElement(Atom + "id", feed + "(PartitionKey='" + row["PartitionKey"] + "',RowKey='" + row["RowKey"] + "')"),
                new XElement(Atom + "title"),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"),
                    new XElement(M + "properties", row.Select(p => new XElement(D + p.Key, p.Value)))))).ToList();
            XElement document;
            if (keys.Length == 0)
            {
                document = new XElement(Atom + "feed", new XElement(Atom + "id", feed),
                    new XElement(Atom + "title", target.Groups[1].Value),
                    new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")), entries);
            }
            else if (entries.Count == 0)
            {
                response.StatusCode = 404;
                return null;
            }
            else
            {
                document = entries[0];
            }
            document.Add(new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M));
            return document;
        }
    }
}
