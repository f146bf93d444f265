/*
 * Manages one signed-in account against the identification servlet. Login posts credentials, reads
 * the JSON string-array reply into CurrentAccount, may adopt the server's settings string and
 * saves the credentials locally. The constructor tries an automatic login from saved credentials.
 * A usable status starts a ten-second timer whose OnNotify posts a session-alive signal for the
 * account's email. UpdateAccountSettings writes three values into the shared settings dictionary
 * and posts all of it, and Disconnect stops the timer, deletes the saved credentials and clears
 * the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Timers;

using Newtonsoft.Json;

using LorbeLia.Entities;
using LorbeLia.GrammarChecker;
using LorbeLia.Utils;
using LorbeLia.Interfaces;

namespace LorbeLia.Account
{
	public class AccountHandler
	{
		/// <summary>
		/// Pairs parsed from a 'key:value|key:value' string; Login may replace it with the server's
		/// copy, and UpdateAccountSettings writes it back in the same format.
		/// </summary>
		Dictionary<string, string> currentAccountSettings;
		Timer notifyWorker;

		/// <summary>
		/// Set false at the start of each Login, on failure and by Disconnect; set true only for
		/// the three statuses that also start the timer.
		/// </summary>
		public bool IsLoggined { get; private set;}
		public AccountInfo CurrentAccount { get; private set; }
		/// <summary>
		/// Only the exact True status counts; InscriptionSimple and TimeExpired are logged in but
		/// not premium.
		/// </summary>
		public bool IsPremium {
			get { 
				return CurrentAccount != null && CurrentAccount.Status == IdentityStatus.True;
			}
		}

		public AccountHandler ()
		{
			IsLoggined = false;
			// Starts disabled; Login starts it only for the True, InscriptionSimple and TimeExpired statuses.
			notifyWorker = new Timer (10000) { AutoReset = true, Enabled = false };
			notifyWorker.Elapsed += OnNotify;

			// Defaults are set before any sign-in, so that UpdateAccountSettings also sends after a
			// first login with no saved credentials.
			currentAccountSettings = "RefOrth:0|ShowUPSol:1|UsBr:-1|RepMin:3|GapRep:3|AllWords:0|FamilyWords:0|MinPhLg:30|MinPhCt:5|Ttr:250|Tts:150".Split('|').Select(item => item.Split(':')).ToDictionary(s => s[0], s => s[1]);

			// Without saved credentials the handler stays signed out; otherwise DoLogin is not
			// awaited, so the constructor returns with IsLoggined still false.
			LoginInfo info = LoginInfo.Load ();
			if (info == null) {
				return;
			}

			DoLogin (info);
		}

		/// <summary>
		/// Timer tick: stops the timer once no account is set, otherwise posts SignalSessionActive
		/// and only logs the outcome.
		/// </summary>
		async void OnNotify(object sender, ElapsedEventArgs e)
		{
			// Read once, as Disconnect may clear it on another thread while this runs.
			var account = CurrentAccount;
			if (account == null) {
				notifyWorker.Stop ();
				if (Globals.DoFullLog) {
					Logger.Log ("Account handler stopped notify.  Current acount is null");
				}
				return;
			}

			// The collection's ToString gives a URL-encoded form body, so the ASCII conversion
			// keeps every character.
			var postData = HttpUtility.ParseQueryString (string.Empty); 
			postData.Add ("FunctionName", "SignalSessionActive");
			postData.Add ("Id", account.Email);
			postData.Add ("plugin", "macOS");
			var data = Encoding.ASCII.GetBytes (postData.ToString ());
			string host = BrimevoServers.GetHost ("fr");
			var request = (HttpWebRequest)WebRequest.Create (host + "/" + BrimevoServers.GetServerName(false) + "/Identification_Servlet");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";

			try {
				using (var stream = request.GetRequestStream ()) {
					await stream.WriteAsync (data, 0, data.Length);
					await stream.FlushAsync ();
				}

				using (var response = await request.GetResponseAsync ()) {
					var resp = (response as HttpWebResponse);
					if (resp.StatusCode != HttpStatusCode.OK) {
						using (var reader = new System.IO.StreamReader (response.GetResponseStream ())) {
							var r = await reader.ReadToEndAsync ();
							if (Globals.DoFullLog) {
								Logger.Log ("Account handler, OnNotify  response data: " + r);
							}
							return;
						}
					} 
				}
			} catch (Exception ex) {
				Logger.Log ("Account handler, OnNotify exception: \r\n" + ex.Message);
				request.Abort ();
			}
		}

		async void DoLogin(LoginInfo Info)
		{
			await Login (Info.Username, Info.Password);
		}

		/// <summary>
		/// Returns true whenever the reply parses, whatever the status, so callers check IsLoggined
		/// to tell a usable account from a rejection; any exception gives false.
		/// </summary>
		public async Task<bool> Login(string aAccount, string aPassword)
		{
			if (Globals.DoFullLog) {
				Logger.Log ("Try to login with acc: " + aAccount);
			}

			IsLoggined = false;
			var postData = HttpUtility.ParseQueryString (string.Empty); 
			postData.Add ("FunctionName", "EstAbonne");
			postData.Add ("Id", aAccount);
			postData.Add ("Password", aPassword);
			postData.Add ("plugin", "macOS");
			var data = Encoding.ASCII.GetBytes (postData.ToString ());
			string host = BrimevoServers.GetHost ("fr");
			var request = (HttpWebRequest)WebRequest.Create (host + "/" + BrimevoServers.GetServerName(false) + "/Identification_Servlet");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";


			try {
				using (var stream = request.GetRequestStream ())
				{
					await stream.WriteAsync (data, 0, data.Length);
					await stream.FlushAsync ();
				}

				using (var response = await request.GetResponseAsync ()) {
					using (var reader = new System.IO.StreamReader (response.GetResponseStream ())) {
						var responseString = await reader.ReadToEndAsync ();
						// Positional reply: 0 status, 2 login, 7 email, 8 password, 9
						// subscription, 10 and 11 dates, 16 settings, 23 settings flag; fewer than
						// 24 entries or an unknown status name throws into the catch.
						var result = JsonConvert.DeserializeObject<string[]> (responseString) as string[];
						CurrentAccount = new AccountInfo (result [0].ToEnum<IdentityStatus> ());
						CurrentAccount.Login = result [2];
						CurrentAccount.Password = result [8];
						CurrentAccount.Email = result [7];
						CurrentAccount.SubscriptionType = result [9].ToEnum<SubscriptionType> ();
						CurrentAccount.ExpiredDate = result [10].ToDateTime ();
						CurrentAccount.LastSubscriptionExpiredDate = result [11].ToDateTime ();

						// Other statuses leave IsLoggined false and do not start the timer, while
						// CurrentAccount keeps the reply so the view can choose an error message.
						switch (CurrentAccount.Status) {
						case IdentityStatus.True:
						case IdentityStatus.InscriptionSimple:
						case IdentityStatus.TimeExpired:
							notifyWorker.Start ();
							IsLoggined = true;

							if (Globals.DoFullLog) {
								Logger.Log ("Account handler, Login.  NotifyWorker started, IsLoggined = true");
							}
							break;
						}



						// With flag 1 and 'RefOrth:1|UsBr:0|ShowUPSol:0', the dictionary is
						// replaced and the event gets reform true, BritishEnglish and proper names
						// false; a segment without ':' or a repeated key throws into the catch.
						var loadCfg = Convert.ToInt32(result [23]);
						if (loadCfg == 1) {
							if (!string.IsNullOrWhiteSpace (result [16])) {
								currentAccountSettings = result [16].Split('|').Select(item => item.Split(':')).ToDictionary(s => s[0], s => s[1]);

								if (currentAccountSettings.ContainsKey ("RefOrth") && currentAccountSettings.ContainsKey ("UsBr") && currentAccountSettings.ContainsKey ("ShowUPSol")) {
									eEnglishType type = currentAccountSettings ["UsBr"].GetEnglishType ();
									bool isSpellingReform = Convert.ToInt32 (currentAccountSettings ["RefOrth"]) == 1;
									bool isShownUnknownProperNames = Convert.ToInt32 (currentAccountSettings ["ShowUPSol"]) == 1;

									RaiseNewAccountSettings (isSpellingReform, type, isShownUnknownProperNames);
								}
							}
						}

						// Stores the email, not the login field, with the password the server
						// returned, for the next automatic login.
						LoginInfo.Save (CurrentAccount.Email, CurrentAccount.Password);

						if (Globals.DoFullLog) {
							Logger.Log ("Account handler, Login:  Acc info saved, returned true");
						}
						return true;
					}
				}

			} catch (Exception ex) {
				Logger.Log ("Account handler,  Login exception: \r\n" + ex.Message);
				// Clears the account and the sign-in and raises ConnectionErrorEvent, so it returns
				// false.
				CurrentAccount = null;
				IsLoggined = false;
				request.Abort ();
				RaiseConnectionErrorEvent ();
				return IsLoggined;
			}		
		}

		/// <summary>
		/// Does nothing unless logged in with an account. Entries the server sent earlier are
		/// posted unchanged, and on failure the local dictionary keeps the new values.
		/// </summary>
		public async Task UpdateAccountSettings(eEnglishType aEnglishType, bool aIsSpellingRefrom, bool aIsUnknownProperNames)
		{
			if (!IsLoggined) {
				return;
			}

			if (currentAccountSettings == null) {
				return;
			}

			if (CurrentAccount == null) {
				return;
			}

			if (Globals.DoFullLog) {
				Logger.Log ("Account handler, Update account settings with English type: " + aEnglishType.ToString () + ", spelling reform: " + aIsSpellingRefrom.ToString () 
					+ ", unknown propers names: " + aIsUnknownProperNames.ToString ());
			}
			var postData = HttpUtility.ParseQueryString (string.Empty); 
			postData.Add ("FunctionName", "MajData");
			postData.Add ("Id", CurrentAccount.Email);
			postData.Add ("DataName", "Settings");
			postData.Add ("TableName", "abonnement_client");

			currentAccountSettings["RefOrth"] = aIsSpellingRefrom ? "1" : "0" ;
			currentAccountSettings["ShowUPSol"] = aIsUnknownProperNames ? "1" : "0";
			currentAccountSettings["UsBr"] = aEnglishType.GetEnglishTypeID();
			// For example RefOrth=1 and UsBr=0 give 'RefOrth:1|UsBr:0|', then 'RefOrth:1|UsBr:0'.
			var sb = string.Empty;
			foreach (var item in currentAccountSettings) {
				sb += (item.Key + ":" + item.Value + "|");
			}
			if (sb.EndsWith ("|")) {
				sb = sb.Substring (0, sb.Length - 1);
			}
			postData.Add ("DataValue", sb);
			var data = Encoding.ASCII.GetBytes (postData.ToString ());
			string host = BrimevoServers.GetHost ("fr");
			var request = (HttpWebRequest)WebRequest.Create (host + "/" + BrimevoServers.GetServerName(false) + "/Identification_Servlet");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";

			try {
				using (var stream = request.GetRequestStream ())
				{
					await stream.WriteAsync (data, 0, data.Length);
					await stream.FlushAsync ();
				}

				using (var response = await request.GetResponseAsync ()) {
					using (var reader = new System.IO.StreamReader (response.GetResponseStream ())) {
						var r = await reader.ReadToEndAsync ();
						if (Globals.DoFullLog) {
							Logger.Log ("Account handler, update account settings success: " + r);
						}
						return;
					}
				} 
			} catch (Exception ex) {
				Logger.Log ("Account handler, update account settings exception: \r\n" + ex.Message);
			}
		}

		public void Disconnect()
		{
			if (Globals.DoFullLog) {
				Logger.Log ("Account handler,  Disconnect");
			}
			notifyWorker.Stop ();
			LoginInfo.Delete ();
			IsLoggined = false;
			CurrentAccount = null;
		}

		#region Event
		public event System.EventHandler<AccountSettingsEventArgs> NewAccountSettingsEvent;
		void RaiseNewAccountSettings(bool aIsSpellingReform, eEnglishType aType, bool aIsUnknownProperNames)
		{
			// The local copy keeps a handler removed on another thread between the check and the
			// call from causing a null invocation.
			var ev = NewAccountSettingsEvent;
			if (ev == null) {
				return;
			}

			ev (this, new AccountSettingsEventArgs (aIsSpellingReform, aType, aIsUnknownProperNames));
		}

		public event System.EventHandler ConnectionErrorEvent;
		void RaiseConnectionErrorEvent()
		{
			var ev = ConnectionErrorEvent;
			if (ev == null) {
				return;
			}

			ev (this, EventArgs.Empty);
		}
		#endregion
	}

	/// <summary>
	/// Carries the three values decoded from the server's settings string to
	/// NewAccountSettingsEvent handlers.
	/// </summary>
	public class AccountSettingsEventArgs
	{
		public bool IsUnknownProperNouns { get; private set;}
		public bool IsSpellingReform  { get; private set;}
		public eEnglishType EnglishType { get; set;}

		public AccountSettingsEventArgs (bool aIsSpellingReform, eEnglishType aType, bool aIsUnknownProperNames)
		{
			IsUnknownProperNouns = aIsUnknownProperNames;
			IsSpellingReform = aIsSpellingReform;
			EnglishType = aType;
		}
	}
}
