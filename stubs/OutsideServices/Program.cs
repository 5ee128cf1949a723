// Stand-in for the four outside servers that Expired Domain Finder talks to, for a machine
// without internet: Google search, the registrar's availability API, Moz's URL metrics API and
// the bug-report server. It answers on localhost from the plain text files beside it, which are
// read again for every request, so that they can be edited while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Program
    {
        private static readonly object BugReportsLock = new object();

        /// <summary>
        /// Serves http://localhost:PORT/ until stopped; the port is the first argument, 8080 when
        /// none is given.
        /// </summary>
        public static void Main(string[] args)
        {
            string Port = args.Length > 0 ? args[0] : "8080";
            HttpListener Listener = new HttpListener();
            Listener.Prefixes.Add("http://localhost:" + Port + "/");
            Listener.Start();
            Console.WriteLine("Serving on http://localhost:" + Port + "/");
            while (true)
            {
                HttpListenerContext Context = Listener.GetContext();
                int StatusCode = 200;
                string Answer;
                try
                {
                    Answer = AnswerRequest(Context.Request, ref StatusCode);
                }
                catch (Exception ex)
                {
                    StatusCode = 500;
                    Answer = ex.Message;
                }
                byte[] Bytes = Encoding.UTF8.GetBytes(Answer);
                Context.Response.StatusCode = StatusCode;
                Context.Response.ContentType = Answer.StartsWith("{") ? "application/json" : "text/html; charset=utf-8";
                Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
                Context.Response.Close();
            }
        }

        /// <summary>
        /// The answer to one request, by its method and path; 404 for any other.
        /// </summary>
        private static string AnswerRequest(HttpListenerRequest Request, ref int StatusCode)
        {
            string Body = new StreamReader(Request.InputStream, Encoding.UTF8).ReadToEnd();
            string Route = Request.HttpMethod + " " + Request.Url.AbsolutePath;
            if (Route == "GET /search")
            {
                return SearchPage(Request.QueryString["q"] ?? "", int.Parse(Request.QueryString["num"] ?? "10"), int.Parse(Request.QueryString["start"] ?? "0"));
            }
            if (Route == "GET /available")
            {
                bool Registered = DataLines("registered-domains.txt").Any(Domain => Domain.Equals(Request.QueryString["domain"], StringComparison.OrdinalIgnoreCase));
                return "{\"available\": " + (Registered ? "false" : "true") + "}";
            }
            if (Route == "POST /v2/url_metrics")
            {
                return UrlMetrics((JArray)JObject.Parse(Body)["targets"]);
            }
            if (Route == "POST /submit-bug")
            {
                SaveBugReport(Body);
                return "Thanks";
            }
            StatusCode = 404;
            return "Not found";
        }

        /// <summary>
        /// A results page of the sites in search-index.txt ("address TAB words") that carry every
        /// word of the query, num of them from start on, each as a /url?q= link.
        /// </summary>
        private static string SearchPage(string Query, int Num, int Start)
        {
            string[] QueryWords = Words(Query);
            IEnumerable<string> Results = DataLines("search-index.txt")
                .Select(Line => Line.Split(new[] { '\t' }, 2))
                .Where(Site => Site.Length == 2 && QueryWords.All(Word => Words(Site[1]).Contains(Word)))
                .Select(Site => Site[0].Trim())
                .Skip(Start).Take(Num);
            StringBuilder Page = new StringBuilder("<html><head><title>" + WebUtility.HtmlEncode(Query) + " - Search</title></head><body>");
            foreach (string Address in Results)
            {
                Page.Append("<div><a href=\"/url?q=" + Uri.EscapeDataString(Address) + "&amp;sa=U\">" + WebUtility.HtmlEncode(Address) + "</a></div>");
            }
            return Page.Append("</body></html>").ToString();
        }

        /// <summary>
        /// Moz's answer for the targets, in their order: DA and PA from moz-metrics.txt
        /// ("domain, DA, PA"), 1 and 1 for a domain that it does not list.
        /// </summary>
        private static string UrlMetrics(JArray Targets)
        {
            Dictionary<string, string[]> Metrics = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] Fields in DataLines("moz-metrics.txt").Select(Line => Line.Split(',').Select(Field => Field.Trim()).ToArray()).Where(Fields => Fields.Length == 3))
            {
                Metrics[Fields[0]] = Fields;
            }
            JArray Results = new JArray();
            foreach (string Target in Targets.Select(Target => (string)Target))
            {
                string[] Fields;
                bool Listed = Metrics.TryGetValue(Target, out Fields);
                Results.Add(new JObject
                {
                    ["domain_authority"] = Listed ? double.Parse(Fields[1], System.Globalization.CultureInfo.InvariantCulture) : 1,
                    ["page_authority"] = Listed ? double.Parse(Fields[2], System.Globalization.CultureInfo.InvariantCulture) : 1,
                });
            }
            return new JObject { ["results"] = Results }.ToString(Formatting.None);
        }

        /// <summary>
        /// Appends the form's fields, one "name: value" a line, to bug-reports.txt.
        /// </summary>
        private static void SaveBugReport(string Form)
        {
            StringBuilder Report = new StringBuilder("--- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine);
            foreach (string[] Field in Form.Split('&').Select(Pair => Pair.Split(new[] { '=' }, 2)))
            {
                Report.AppendLine(Unescape(Field[0]) + ": " + (Field.Length > 1 ? Unescape(Field[1]) : ""));
            }
            lock (BugReportsLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bug-reports.txt"), Report.ToString());
            }
        }

        private static string Unescape(string FormValue)
        {
            return Uri.UnescapeDataString(FormValue.Replace('+', ' '));
        }

        private static string[] Words(string Text)
        {
            return Text.ToLowerInvariant().Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The non-blank lines of a data file beside the program; none when it is missing.
        /// </summary>
        private static IEnumerable<string> DataLines(string FileName)
        {
            string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Where(Line => Line.Trim().Length > 0).ToArray() : new string[0];
        }
    }
}
