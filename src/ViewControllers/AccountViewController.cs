/*
 * Drives the account page of a web view through IScriptMessageNotificator. Page messages trigger
 * login, a logout request, or the OK and Cancel answers, and the controller replies with page
 * functions such as changeView, showMessage and updateAccountData. The shared AccountHandler's
 * IsLoggined, IsPremium and CurrentAccount decide which view and text appear. Logout needs two
 * messages, Logout then OkClicked, linked by isAskingForLogout.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Foundation;
using AppKit;
using WebKit;
using Newtonsoft.Json;


using LorbeLia.Entities;
using LorbeLia.Account;
using LorbeLia.Interfaces;
using LorbeLia.Utils;

namespace LorbeLia.ViewControllers
{
	public class AccountViewController
	{
		#region Fields
		/// <summary>
		/// Set only while the logout question is shown, so an OkClicked answering any other message
		/// does not log out.
		/// </summary>
		bool isAskingForLogout;
		readonly AccountHandler accountHandler;
		readonly IScriptMessageNotificator notificator;
		#endregion

		public AccountViewController (IScriptMessageNotificator aNotificator, AccountHandler aAccountHandler)
		{
			accountHandler = aAccountHandler;
			notificator = aNotificator;
			notificator.MessageEvent += OnScriptMessage;
		}

		#region Public
		public async void Load()
		{
			var view = string.Empty;
			if (accountHandler.IsLoggined) {
				await UpdateCurrentAccountInfo ();
				view = "AccountData";
			} else {
				await notificator.InvokeScriptAsync ("resetLoginInputs");
				view = "AccountLogin";
			}
			await notificator.InvokeScriptAsync ("changeView", view);
		}

		void OnScriptMessage(object sender, LorbeLia.Interfaces.ScriptMessage e)
		{
			if (!string.IsNullOrEmpty ((string)e.MessageText)) {
				var text = (string)e.MessageText;
				switch (text) {
				case "Login":
					DoLogin ();
					break;
				case "Logout":
					AskLogout ();
					break;
				case "OkClicked":
					if (isAskingForLogout) {
						isAskingForLogout = false;
						DoLogout ();
					}
					break;
				case "CancelClicked":
					isAskingForLogout = false;
					break;
				}
			}
		}
		#endregion

		#region Private
		async void DoLogin()
		{
			// Returns silently when the page gives no dictionary or lacks the email or password
			// key.
			var accountInfo = await notificator.InvokeScriptAsync ("getLoginData") as NSDictionary;
			if (accountInfo == null ||
				!accountInfo.ContainsKey (AccountConstants.EmailKey) ||
				!accountInfo.ContainsKey (AccountConstants.PasswordKey)) {
				return;
			}

			var login = accountInfo [AccountConstants.EmailKey] as NSString;
			var password = accountInfo [AccountConstants.PasswordKey] as NSString;

			var result = await accountHandler.Login ((string)login, (string)password);
			// Sent before branching, so premium state is also cleared in the page after a failed
			// attempt.
			await notificator.InvokeScriptAsync ("setIsPremium", accountHandler.IsPremium);
			if (!result) {
				var resources1 = await notificator.InvokeScriptAsync ("getResources", "general") as NSDictionary;
				await notificator.InvokeScriptAsync ("showMessage", resources1 ["rs_CantConnectToServer"], false);
				return;
			}

			// Login returned true, so CurrentAccount is set. Not logged in means a rejection; only
			// SessionActive and the three identification failures show a message before the inputs
			// are reset.
			if (accountHandler.IsLoggined) {
				await UpdateCurrentAccountInfo ();
				await notificator.InvokeScriptAsync ("changeView", "AccountData");	
			} else {
				var resources2 = await notificator.InvokeScriptAsync ("getResources", "account") as NSDictionary;
				var identity = accountHandler.CurrentAccount.Status;
				switch (identity) {
				case IdentityStatus.SessionActive:
					await notificator.InvokeScriptAsync ("showMessage", resources2 ["rs_SessionActive"], false);
					break;
				case IdentityStatus.NotExistingId:
				case IdentityStatus.InvalidPassword:
				case IdentityStatus.InactivatedAccount:
					await notificator.InvokeScriptAsync ("showMessage", resources2 ["rs_IdentificationInvalid"], false);
					break;
				}
				await notificator.InvokeScriptAsync ("resetLoginInputs");
			}
		}

		async void AskLogout()
		{
			isAskingForLogout = true;
			var resources = await notificator.InvokeScriptAsync ("getResources", "account") as NSDictionary;
			await notificator.InvokeScriptAsync ("showMessage", resources ["rs_DoYouWantToDisconect"], true);
		}

		async void DoLogout()
		{
			accountHandler.Disconnect ();
			await notificator.InvokeScriptAsync ("setIsPremium", accountHandler.IsPremium);
			await notificator.InvokeScriptAsync ("resetLoginInputs");
			await notificator.InvokeScriptAsync ("changeView", "AccountLogin");	
		}

		/// <summary>
		/// Both callers run this only while IsLoggined is true, which Login sets only after filling
		/// CurrentAccount.
		/// </summary>
		async Task UpdateCurrentAccountInfo ()
		{
			var info = accountHandler.CurrentAccount;
			var resources = await notificator.InvokeScriptAsync ("getResources", "account") as NSDictionary;
			if (resources == null) {
				throw new Exception ("Can't find localization resources");
			}

			var expiredDateText = string.Empty;
			// InscriptionSimple and TimeExpired show only the inactive text. Any other status leaves the text empty.
			switch (info.Status) {
			case IdentityStatus.InscriptionSimple:
			case IdentityStatus.TimeExpired:
				expiredDateText = (string)(resources [StringExtensions.ToNSString("rs_NonActive")] as NSString);
				break;
			case IdentityStatus.True:
				var message = resources [StringExtensions.ToNSString("rs_Active")] as NSString;
				// Culture comes from the interface language code, so the date shows the day
				// without a leading zero, the full month name and a four-digit year in French or
				// English; an empty code gives the invariant culture.
				var cultureInfo = new System.Globalization.CultureInfo (Globals.GetSettings().InterfaceLanguage.GetLanguageName ());
				expiredDateText = (string)message + info.ExpiredDate.Value.ToString ("%d MMMM yyyy", cultureInfo);
				break;
			}							
			await notificator.InvokeScriptAsync ("updateAccountData", info.Login, info.Email, expiredDateText);
		}
		#endregion
	}
}
