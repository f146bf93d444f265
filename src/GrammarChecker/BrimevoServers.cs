using System;

namespace LorbeLia.GrammarChecker
{
	public static class BrimevoServers
	{
		/// <summary>
		/// The setting BRIMEVO_SERVER when it is set, else the product's host for the language.
		/// </summary>
		public static string GetHost (string aLanguage)
		{
			var host = Environment.GetEnvironmentVariable ("BRIMEVO_SERVER");
			if (!string.IsNullOrEmpty (host)) {
				return host;
			}
			return aLanguage == "en" ? "https://en.grammar-checker.example" : "https://fr.grammar-checker.example";
		}

		public static string GetServerName (bool aIsTestServer)
		{
			return "Brimevo";
		}
	}
}
