/*
 * Page identifiers as string constants. The string value counts, not the constant name: LoginPage,
 * for example, is "AccountLogin".
 */
namespace LorbeLia.Utils
{
    public class PageNames
    {
        public const string EditorPage = "Editor";
        public const string SettingsPage = "Settings";
        public const string AccountInfo = "AccountInfo";
        public const string LoginPage = "AccountLogin";
        public const string AccountData = "AccountData";
        public const string Statistic = "Statistics";
        public const string ConnectionProblem = "ConnectionProblem";
    }
}
