/*
 * Conversion helpers: URL escaping, parsing server strings into enums and dates, and two-way
 * mappings between language or English-variant enums and their string codes.
 */
using System;
using System.Linq;
using System.Text;

using Foundation;

using LorbeLia.Entities;

namespace LorbeLia
{
	public static class StringExtensions
	{
		public static string Encode (this string source)
		{
			int limit = 65519;
			StringBuilder sb = new StringBuilder ();
			// Escapes in chunks of limit characters: 140000 characters give loops = 2, two full
			// chunks and a last chunk of 8962; an exact multiple ends with an empty chunk that
			// adds nothing.
			var loops = source.Length / limit;

			for (int i = 0; i <= loops; i++) {
				if (i < loops) {
					sb.Append (Uri.EscapeDataString (source.Substring (limit * i, limit)));
				} else {
					sb.Append (Uri.EscapeDataString (source.Substring (limit * i)));
				}
			}

			return sb.ToString ();
		}

		#region Enums
		public static T ToEnum<T>(this string source) where T : Enum
		{
			if (string.IsNullOrEmpty (source)) {
				return default(T);
			}

			return (T)Enum.Parse(typeof (T), source);
		}
		#endregion

		#region DateTime
		public static DateTime? ToDateTime (this string source)
		{			
			if (string.IsNullOrEmpty (source)) {
				return null;
			}

			DateTime result;
			if (DateTime.TryParse (source, out result)) {
				return result;
			} 

			// Empty input gives null but unparseable input gives MinValue, so a missing value
			// stays distinct from a malformed one.
			return DateTime.MinValue;
		}
		#endregion

		#region LanguageNames
		public static string GetLanguageName (this eLanguage source)
		{
			switch (source) {
			case eLanguage.French: 
				return "fr";
			case eLanguage.English:
				return "en";
			}
			return string.Empty;
		}

		public static eLanguage GetLanguageID (this string source)
		{
			switch (source) {
			case "fr":
				return eLanguage.French;
			}

			// Only 'fr' maps to French; any other code, empty included, falls back to English.
			return eLanguage.English;
		}

		public static eLanguage GetLanguageID(this NSString source)
		{
			return source.ToString().GetLanguageID();
		}

		public static NSString ToNSString(this string source)
		{
			return new NSString (source);
		}
		#endregion

		#region EnglishType
		public static string GetEnglishTypeID(this eEnglishType aType)
		{
			switch (aType) {
			case eEnglishType.All:
				return "-1";
			case eEnglishType.BritishEnglish:
				return "0";
			case eEnglishType.AmericanEnglish:
				return "1";
			}
			return string.Empty;
		}

		public static eEnglishType GetEnglishType(this string aSource)
		{
			switch (aSource)	{
			case "0":
				return eEnglishType.BritishEnglish;
			case "1":
				return eEnglishType.AmericanEnglish;
			default:
				return eEnglishType.All;
			}
		}
		#endregion
	}
}
