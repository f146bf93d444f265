/*
 * Sends the user's text, files and new dictionary words to the grammar server as URL-encoded form
 * posts and turns the answers into result objects. Each public call builds its form with
 * NewRequest, which adds the function name, the signed-in account's email and a plugin tag. It
 * then hands the form to PostAsync, which posts to the servlet for the current Language and
 * returns the body text, or null on failure. A failed request here, or a connection error in the
 * account handler, raises ConnectionErrorEvent unless the check is silent.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

using Newtonsoft.Json.Linq;

using LorbeLia.Account;
using LorbeLia.Entities;
using LorbeLia.Utils;

namespace LorbeLia.GrammarChecker
{
	/// <summary>
	/// Sends texts, words and files to TextCheck_Servlet; a failed request raises ConnectionErrorEvent.
	/// </summary>
	public class BrimevoGrammarChecker
	{
		readonly AccountHandler accountHandler;

		public string Language { get; set; }

		public BrimevoGrammarChecker (AccountHandler aAccountHandler)
		{
			accountHandler = aAccountHandler;
			// Language also picks the host: in GetHost any value other than "en" selects the
			// French host.
			Language = "fr";
			// Forwards the account handler's connection errors, so subscribers only need to watch
			// this one event.
			accountHandler.ConnectionErrorEvent += (sender, e) => RaiseConnectionErrorEvent ();
		}

		/// <summary>
		/// A silent check raises no ConnectionErrorEvent when it fails.
		/// </summary>
		public async Task<CheckerResponse> CheckAsync (string aText, bool aIsSilent)
		{
			var postData = NewRequest ("CheckText");
			postData.Add ("Text", aText);
			postData.Add ("LangId", Language);
			postData.Add ("Options", GetOptions ());
			var answer = await PostAsync (postData, aIsSilent);
			// Null means PostAsync failed; the default response has IsSuccessed false.
			if (answer == null) {
				return new CheckerResponse ();
			}
			// A body that is not valid JSON throws here, and the exception reaches the caller.
			var json = JObject.Parse (answer);
			// A missing Trial gives false and a missing LimiteNbChar gives 0; RawResponse keeps
			// the whole body for the caller to read the corrections.
			return new CheckerResponse {
				IsSuccessed = true,
				IsTrial = (bool?)json ["Trial"] ?? false,
				LimiteNbChar = (int?)json ["LimiteNbChar"] ?? 0,
				RawResponse = answer
			};
		}

		/// <summary>
		/// The answer's JSON, {"StatText":{...}}, or null when the request failed.
		/// </summary>
		public async Task<string> CheckStats (string aText)
		{
			var postData = NewRequest ("GetStatistics");
			postData.Add ("Text", aText);
			postData.Add ("LangId", Language);
			return await PostAsync (postData, false);
		}

		public async Task<FileImportResponse> GetDataFromFile (FileToLoadInfo aFile)
		{
			var postData = NewRequest ("ImportFile");
			postData.Add ("FileName", Path.GetFileName (aFile.FilePath));
			// Reads the whole file into memory before posting; a missing or unreadable file throws
			// here, before any request is made.
			postData.Add ("FileData", Convert.ToBase64String (await File.ReadAllBytesAsync (aFile.FilePath)));
			var answer = await PostAsync (postData, false);
			if (answer == null) {
				return new FileImportResponse ();
			}
			var json = JObject.Parse (answer);
			var source = json.ToObject<SerializedTextSource> ();
			// Import succeeds only when the answer holds text. A missing LimiteNbChar compares
			// null with 0, which gives false, so IsCharLimit is true only for a positive limit.
			return new FileImportResponse { IsSuccessed = source.text != null, IsCharLimit = (int?)json ["LimiteNbChar"] > 0, Text = source.text };
		}

		public async Task AddWordToDictionary (string aWord)
		{
			var postData = NewRequest ("AddWord");
			postData.Add ("Word", aWord);
			// The answer is ignored; a failure still raises ConnectionErrorEvent because the post
			// is not silent.
			await PostAsync (postData, false);
		}

		NameValueCollection NewRequest (string aFunctionName)
		{
			// Gives an empty collection that can be written to, which is what ToQueryString later
			// encodes.
			var postData = HttpUtility.ParseQueryString (string.Empty);
			postData.Add ("FunctionName", aFunctionName);
			// Anonymous requests are sent without an Id.
			if (accountHandler.IsLoggined) {
				postData.Add ("Id", accountHandler.CurrentAccount.Email);
			}
			postData.Add ("plugin", "macOS");
			return postData;
		}

		/// <summary>
		/// The settings under OptionKeys, e.g. "Genre_Je:1|Genre_Tu:0|...|RefOrth:0|ShowUPSol:1|UsBr:-1".
		/// </summary>
		static string GetOptions ()
		{
			var settings = Globals.GetSettings ();
			// Gender enums are sent as their numbers, the two flags as 1 or 0, and the English
			// variant through GetEnglishTypeID.
			return OptionKeys.GenderOfJe + ":" + (int)settings.GenderOfJe + "|" + OptionKeys.GenderOfTu + ":" + (int)settings.GenderOfTu
				+ "|" + OptionKeys.GenderOfNous + ":" + (int)settings.GenderOfNous + "|" + OptionKeys.GenderOfVous + ":" + (int)settings.GenderOfVous
				+ "|" + OptionKeys.GenderOfOn + ":" + (int)settings.GenderOfOn + "|" + OptionKeys.IsSpellingRefrom + ":" + (settings.IsSpellingRefrom ? 1 : 0)
				+ "|" + OptionKeys.IsUnknownProperNouns + ":" + (settings.IsUnknownProperNouns ? 1 : 0) + "|" + OptionKeys.EnglishType + ":" + settings.EnglishType.GetEnglishTypeID ();
		}

		/// <summary>
		/// The answer's text, or null when the request failed.
		/// </summary>
		async Task<string> PostAsync (NameValueCollection aPostData, bool aIsSilent)
		{
			// ToQueryString percent-encodes the values, so the body is pure ASCII.
			var data = Encoding.ASCII.GetBytes (aPostData.ToQueryString ());
			// The URL is host + "/" + server name + "/TextCheck_Servlet"; a new request object is
			// built on every call because a web request can be sent only once.
			var request = (HttpWebRequest)WebRequest.Create (BrimevoServers.GetHost (Language) + "/" + BrimevoServers.GetServerName (false) + "/TextCheck_Servlet");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";

			try {
				// The body stream must be written and closed before GetResponseAsync, or the
				// request is never completed.
				using (var stream = await request.GetRequestStreamAsync ()) {
					await stream.WriteAsync (data, 0, data.Length);
				}
				using (var response = await request.GetResponseAsync ())
				using (var reader = new StreamReader (response.GetResponseStream ())) {
					return await reader.ReadToEndAsync ();
				}
			} catch (Exception ex) {
				Logger.Log ("Grammar checker, " + aPostData ["FunctionName"] + " exception: \r\n" + ex.Message);
				// Abort releases the connection after a failed write or read.
				request.Abort ();
				// A silent call still logs the error and returns null; it only skips the event.
				if (!aIsSilent) {
					RaiseConnectionErrorEvent ();
				}
				return null;
			}
		}

		#region Event
		public event EventHandler ConnectionErrorEvent;
		void RaiseConnectionErrorEvent ()
		{
			// A local copy keeps a handler that unsubscribes between the null check and the call
			// from causing a null reference.
			var ev = ConnectionErrorEvent;
			if (ev == null) {
				return;
			}

			ev (this, EventArgs.Empty);
		}
		#endregion
	}
}
