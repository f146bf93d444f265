/*
 * String identifiers for messages exchanged with the page script, such as button clicks, page and
 * language changes, and script errors.
 */
namespace LorbeLia.Utils
{
    public class ScriptMessages
    {
        public const string VerifyClicked = "VerifyClicked";
        public const string TestClicked = "TestClicked";
        public const string LoadingFinished = "LoadingFinished";
        public const string LocalizationChanged = "LocalizationChanged";
        public const string PageChanged = "PageChanged";
        public const string LanguageChanged = "LanguageChanged";
        public const string OldValue = "OldValue";
        public const string NewValue = "NewValue";
        /// <summary>
        /// The constant is spelled ActionReuired, but its value is "ActionRequired". Matching uses
        /// the value.
        /// </summary>
        public const string ActionReuired = "ActionRequired";
        public const string OkClicked = "OkClicked";
        public const string CancelClicked = "CancelClicked";
        public const string ProlongPremium = "ProlongPremium";
        public const string LoginRequired = "LoginRequired";
        public const string HelpClicked = "HelpClicked";
        public const string WordAdded = "WordAdded";
        public const string JSError = "JSError";
    }
}
