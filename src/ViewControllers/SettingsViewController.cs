/*
 * Moves settings between the shared AppSettings object and the settings page of a web view. Load
 * serializes the current settings through SerializedSettings into JSON for the page's setSettings.
 * Save reads the page's getSettings dictionary, whose keys match those property names, updates
 * AppSettings, and persists and announces the change when a tracked key was present. IsSaved tells
 * whether Save has run since the last Load.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Foundation;
using AppKit;
using WebKit;


using LorbeLia.Entities;
using LorbeLia.Utils;
using LorbeLia.Interfaces;


namespace LorbeLia.ViewControllers
{
	public class SettingsViewController
	{
		#region Fields
		readonly IScriptMessageNotificator notificator;
		#endregion

		public SettingsViewController (IScriptMessageNotificator aNotificator)
		{
			notificator = aNotificator;
		}

		public bool IsSaved {get;private set;}

		public async Task Save (bool aShouldTerminate)
		{
			var result = await notificator.InvokeScriptAsync ("getSettings") as NSDictionary;

			var stu = Globals.GetSettings ();
			var isConfigChanges = false;
			// Only the language, proper-name, vocabulary and spelling keys set isConfigChanges;
			// gender keys alone trigger neither stu.Save nor SettingsChanged, and unknown keys are
			// ignored.
			foreach (var item in result) {
				switch ((string)(item.Key as NSString)) {
				case "correctionLanguage":
					stu.Language = ((NSString)item.Value).GetLanguageID ();
					isConfigChanges = true;
					break;
				case "interfaceLanguage":
					stu.InterfaceLanguage = ((NSString)item.Value).GetLanguageID ();
					isConfigChanges = true;
					break;
				case "isShowSolutions":
					stu.IsUnknownProperNouns = GetBoolValue (item.Value as NSNumber);
					isConfigChanges = true;
					break;
				case "vocabulary":
					stu.EnglishType = (eEnglishType)GetIntValue (item.Value as NSString);
					isConfigChanges = true;
					break;
				case "genderJE":
					stu.GenderOfJe = GetSimpleGender (item.Value as NSString);
					break;
				case "genderTU":
					stu.GenderOfTu = GetSimpleGender (item.Value as NSString);
					break;
				case "genderNOUS":
					stu.GenderOfNous = GetSimpleGender (item.Value as NSString);
					break;
				case "genderVOUS":
					var complex = eComplexGender.Undefined;
					var intValue = GetIntValue (item.Value as NSString);
					// A number outside the enum's defined values falls back to Undefined instead
					// of storing an invalid enum value.
					if(Enum.IsDefined(typeof(eComplexGender), intValue)) {
						complex = (eComplexGender)intValue;
					} 
					stu.GenderOfVous = complex;
					break;
				case "genderON":
					var plural = ePluralGender.Undefined;
					intValue = GetIntValue (item.Value as NSString);
					if(Enum.IsDefined(typeof(ePluralGender), intValue)) {
						plural = (ePluralGender)intValue;
					} 
					stu.GenderOfOn = plural;
					break;
				case "isSpellingReform":
					stu.IsSpellingRefrom = GetBoolValue (item.Value as NSNumber);
					isConfigChanges = true;
					break;
				}
			}

			if (isConfigChanges) {
				stu.Save ();
				RaiseSettingsChangedEvent ();
			}

			IsSaved = true;
			// Quits only after IsSaved is set and any save has run, so the settings are written
			// first.
			if (aShouldTerminate) {
				NSApplication.SharedApplication.Terminate (NSApplication.SharedApplication);
			}
		}

		public async Task Load (bool aShowSystemSettings)
		{
			IsSaved = false;

			var message = JsonConvert.SerializeObject (new SerializedSettings (Globals.GetSettings ()));
			await notificator.InvokeScriptAsync ("setSettings", new object[]{message});
		}

		#region Private
		eSimpleGender GetSimpleGender(NSString aSource)
		{
			var value = GetIntValue (aSource);
			if (Enum.IsDefined (typeof(eSimpleGender), value)) {
				return (eSimpleGender)value;
			}
			return eSimpleGender.Undefined;
		}

		/// <summary>
		/// Text that is not an integer throws FormatException out of Save.
		/// </summary>
		int GetIntValue(NSString aSource)
		{
			return Convert.ToInt32 ((string)aSource);
		}

		bool GetBoolValue(NSNumber aSource)
		{
			// Any value other than 1, such as 2 or -1, reads as false.
			return aSource.Int32Value == 1;
		}
		#endregion

		#region Event
		public event System.EventHandler SettingsChanged;
		void RaiseSettingsChangedEvent()
		{
			var ev = SettingsChanged;
			if (ev == null) {
				return;
			}

			ev (this, EventArgs.Empty);
		}
		#endregion
	}

	/// <summary>
	/// Mirrors the keys Save reads: languages as 'fr' or 'en' codes and enums as their integer
	/// values.
	/// </summary>
	class SerializedSettings
	{
		public bool isOpenAtStartup { get; set; }
		public string shortcutButton { get; set; }
		public string correctionLanguage { get; set; }
		public string interfaceLanguage { get; set; }
		public bool isShowSolutions { get; set; }
		public int vocabulary { get; set; }
		public int genderJE { get; set; }
		public int genderTU { get; set; }
		public int genderNOUS { get; set; }
		public int genderVOUS { get; set; }
		public int genderON { get; set; }
		public bool isSpellingReform { get; set; }


		public SerializedSettings()
		{ }

		public SerializedSettings (AppSettings aCfg)
		{
			correctionLanguage = aCfg.Language.GetLanguageName ();
			interfaceLanguage = aCfg.InterfaceLanguage.GetLanguageName ();
			isShowSolutions = aCfg.IsUnknownProperNouns;
			vocabulary = (int)aCfg.EnglishType;
			genderJE = (int)aCfg.GenderOfJe;
			genderTU = (int)aCfg.GenderOfTu;
			genderNOUS = (int)aCfg.GenderOfNous;
			genderVOUS = (int)aCfg.GenderOfVous;
			genderON = (int)aCfg.GenderOfOn;
			isSpellingReform = aCfg.IsSpellingRefrom;
		}
	}
}
