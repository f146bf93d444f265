// Stands in for the product's servers: Identification_Servlet and TextCheck_Servlet on HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace LorbeLia.Server
{
	public class StubServer
	{
		const int FreeLimit = 2000;
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, string[]> accounts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, HashSet<string>> words = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

		public StubServer(string aAddress, int aPort, string aAccountsFile)
		{
			// email|password|login|SubscriptionType|expiry date
			foreach (var line in File.ReadAllLines(aAccountsFile).Select(l => l.Split('|')).Where(l => l.Length == 5))
			{
				accounts[line[0]] = line;
			}
			listener.Prefixes.Add("http://" + aAddress + ":" + aPort + "/");
			listener.Start();
			Loop();
		}

		public void Stop()
		{
			listener.Close();
		}

		async void Loop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext c;
				try { c = await listener.GetContextAsync(); } catch { return; }
				int code = 200;
				string answer;
				try
				{
					string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
					answer = Answer(c.Request.Url.AbsolutePath, HttpUtility.ParseQueryString(body));
				}
				catch (Exception ex) { answer = ex.Message; code = 500; }
				if (answer == null) { answer = "Unknown request"; code = 400; }
				var data = Encoding.UTF8.GetBytes(answer);
				c.Response.StatusCode = code;
				c.Response.ContentType = code == 200 ? "application/json; charset=utf-8" : "text/plain";
				// A client that went away is no concern of the server.
				try { c.Response.OutputStream.Write(data, 0, data.Length); c.Response.Close(); } catch { }
			}
		}

		string Status(string aId, string aPassword, out string[] aAccount)
		{
			if (aId == null || !accounts.TryGetValue(aId, out aAccount)) { aAccount = null; return "NotExistingId"; }
			if (aPassword != null && aPassword != aAccount[1]) return "InvalidPassword";
			if (aAccount[3] == "NOT_AVAILABLE") return "InscriptionSimple";
			if (aAccount[3].EndsWith("_EXPIRED") || aAccount[4] != "" && DateTime.Parse(aAccount[4], CultureInfo.InvariantCulture) < DateTime.Today) return "TimeExpired";
			return "True";
		}

		string Answer(string aPath, NameValueCollection aQuery)
		{
			string id = aQuery["Id"] ?? "", fn = aQuery["FunctionName"], text = aQuery["Text"] ?? "";
			string[] acc;
			if (aPath.EndsWith("/Brimevo/Identification_Servlet"))
			{
				switch (fn)
				{
					case "EstAbonne":
						// Read by position: 0 status, 2 login, 7 email, 8 password, 9 plan, 10/11 dates, 16 settings, 23 load flag.
						var r = Enumerable.Repeat("", 24).ToArray();
						r[0] = Status(id, aQuery["Password"] ?? "", out acc);
						r[23] = "0";
						if (r[0] == "True" || r[0] == "InscriptionSimple" || r[0] == "TimeExpired")
						{
							r[2] = acc[2]; r[7] = acc[0]; r[8] = acc[1]; r[9] = acc[3]; r[10] = r[11] = acc[4];
							if (settings.TryGetValue(id, out var s)) { r[16] = s; r[23] = "1"; }
						}
						return JsonSerializer.Serialize(r);
					case "SignalSessionActive":
						return "1";
					case "MajData":
						settings[id] = aQuery["DataValue"];
						return "1";
				}
				return null;
			}
			if (!aPath.EndsWith("/Brimevo/TextCheck_Servlet")) return null;
			bool free = Status(id, null, out acc) != "True";
			string limit = JsonSerializer.Serialize(new { LimiteNbChar = FreeLimit });
			if (!words.TryGetValue(id, out var dict)) words[id] = dict = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			switch (fn)
			{
				case "CheckText":
					if (free && text.Length > FreeLimit) return limit;
					return JsonSerializer.Serialize(new { LimiteNbChar = 0, Trial = acc != null && acc[3] == "TRIAL_EXPIRED", Solutions = TextChecker.Check(text, aQuery["LangId"], dict) });
				case "GetStatistics":
					if (free && text.Length > FreeLimit) return limit;
					return JsonSerializer.Serialize(new { StatText = TextChecker.Statistics(text, aQuery["LangId"]) });
				case "AddWord":
					dict.Add(aQuery["Word"]);
					return "1";
				case "ImportFile":
					text = Import(Path.GetExtension(aQuery["FileName"]).ToLowerInvariant(), Convert.FromBase64String(aQuery["FileData"]));
					if (text == null) return null;
					if (free && text.Length > FreeLimit) return limit;
					// The app shows it with setHTML: lines as HTML.
					return JsonSerializer.Serialize(new { text = string.Join("<br>", text.Split('\n').Select(WebUtility.HtmlEncode)) });
			}
			return null;
		}

		static string Import(string aExt, byte[] aData)
		{
			switch (aExt)
			{
				case ".htm":
					var html = Regex.Replace(Encoding.UTF8.GetString(aData), @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
					// As a page shows it: whitespace runs are one space, block elements and <br> end a line, at most one line is empty.
					html = Regex.Replace(Regex.Replace(html, @"\s+", " "), @"<(br|/?(p|div|h[1-6]|li|tr|blockquote|pre|ul|ol|table))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
					var lines = string.Join("\n", WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Split('\n').Select(l => l.Trim()));
					return Regex.Replace(lines, @"\n{3,}", "\n\n").Trim();
				case ".pdf":
					using (var pdf = PdfDocument.Open(aData))
						return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
				case ".docx":
				case ".xlsx":
				case ".pptx":
				case ".odt":
					// Paragraphs (w:p, a:p, text:p) and shared strings (si) of the documents' main XML parts.
					using (var zip = new ZipArchive(new MemoryStream(aData)))
						return string.Join("\n", zip.Entries
							.Where(e => Regex.IsMatch(e.FullName, @"^(word/document|xl/sharedStrings|ppt/slides/slide\d+|content)\.xml$"))
							.OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName)
							.SelectMany(e => XDocument.Load(e.Open()).Descendants().Where(x => x.Name.LocalName == "p" || x.Name.LocalName == "si"))
							.Select(x => x.Value));
			}
			return null;
		}
	}
}
