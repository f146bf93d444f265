/*
 * Names of page script functions, the kind of value IScriptMessageNotificator.InvokeScriptAsync
 * takes as aScriptName. Each value must match the function name on the page side exactly. The C#
 * constant name is only a local alias.
 */
namespace LorbeLia.Utils
{
    public class ScriptNames
    {
        public const string ShowPleaseWait = "showPleaseWait";
        public const string HidePleaseWait = "hidePleaseWait";
        public const string ChangeView = "changeView";
        public const string SetLanguage = "setLanguage";
        public const string GetResources = "getResources";
        /// <summary>
        /// ChangeLanguage sends "changeInterfaceLanguage", while SetLanguage sends "setLanguage".
        /// </summary>
        public const string ChangeLanguage = "changeInterfaceLanguage";
        public const string ShowMessage = "showMessage";
        public const string ClearEditor = "clearEditor";
        public const string ShowTrial = "showTrialNotification";
        public const string SetIsPremium = "setIsPremium";
        public const string HideSolutions = "hideSolutions";
        public const string MakeUndo = "makeUndo";
        public const string GetText = "getText";
        public const string GetPlainText = "getPlainText";
        public const string SetText = "setText";
        public const string SetHTML = "setHTML";
        public const string UpdateContent = "updateContent";
        public const string UpdateStatistic = "updateStatistics";
        public const string GetSelectedText = "getSelectedText";
        public const string SelectAllText = "selectAllText";
        /// <summary>
        /// The value differs from the constant name: CutText sends "getAndClearSelectedText".
        /// </summary>
        public const string CutText = "getAndClearSelectedText";
        public const string InsertText = "insertText";
        public const string SetCursorToEnd = "setCursorToEnd";
        public const string removeSelection = "removeSelection";
    }
}
