// Stands in for the product's checker: three plain rules and statistics counted from the text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorbeLia.Server
{
	public record Solution(int Start, int Length, string Message, string[] Suggestions);

	public static class TextChecker
	{
		public static List<Solution> Check(string aText, string aLang, HashSet<string> aWords)
		{
			bool fr = aLang == "fr";
			var list = new List<Solution>();
			foreach (Match m in Regex.Matches(aText, @"\b(\w+)\s+\1\b", RegexOptions.IgnoreCase))
				if (!aWords.Contains(m.Groups[1].Value) && !aWords.Contains(m.Value))
					list.Add(new Solution(m.Index, m.Length, fr ? "Mot répété" : "Repeated word", new[] { m.Groups[1].Value }));
			foreach (Match m in Regex.Matches(aText, @"(?<=\S) {2,}(?=\S)"))
				list.Add(new Solution(m.Index, m.Length, fr ? "Deux espaces de suite" : "Two spaces in a row", new[] { " " }));
			// French wants a space before ? ! ; : and English none.
			foreach (Match m in Regex.Matches(aText, fr ? @"(?<=\w)[?!;:](?=\s|$)" : @"[ \u00A0]+([?!;:])"))
				list.Add(fr ? new Solution(m.Index, 1, "Espace manquante avant « " + m.Value + " »", new[] { " " + m.Value })
					: new Solution(m.Index, m.Length, "No space before \"" + m.Groups[1].Value + "\"", new[] { m.Groups[1].Value }));
			return list.OrderBy(s => s.Start).ToList();
		}

		static string[] Words(string aText)
		{
			return Regex.Matches(aText, @"\w+(?:['’-]\w+)*").Select(m => m.Value).ToArray();
		}

		static int Syllables(string aWord)
		{
			return Math.Max(1, Regex.Matches(aWord, "[aeiouyàâäéèêëîïôöùûüÿœæ]+", RegexOptions.IgnoreCase).Count);
		}

		public static object Statistics(string aText, string aLang)
		{
			var map = new List<List<object[]>>();
			var sentences = new List<string[]>();
			foreach (Match p in Regex.Matches(aText, @"[^\r\n]*\S[^\r\n]*"))
			{
				var row = new List<object[]>();
				foreach (Match s in Regex.Matches(p.Value, @"[^.!?…]+[.!?…]*"))
				{
					var w = Words(s.Value);
					if (w.Length == 0) continue;
					sentences.Add(w);
					// Type code, start, length.
					row.Add(new object[] { w.Length <= 5 ? "pc" : w.Length >= 30 ? "pl" : s.Value.TrimEnd().EndsWith("?") ? "pi" : "pn", p.Index + s.Index, s.Length });
				}
				map.Add(row);
			}
			var syl = sentences.SelectMany(s => s).Select(Syllables).ToArray();
			int nW = syl.Length, nS = sentences.Count;
			double wps = nS == 0 ? 0 : (double)nW / nS, spw = nW == 0 ? 0 : syl.Sum() / (double)nW;
			bool fr = aLang == "fr";
			object Occurrences(int n) => sentences
				.SelectMany(s => Enumerable.Range(0, Math.Max(0, s.Length - n + 1)).Select(i => string.Join(" ", s.Skip(i).Take(n)).ToLowerInvariant()))
				.GroupBy(e => e).Where(g => g.Count() > 1).OrderByDescending(g => g.Count())
				.Select(g => new { ExpressionSt = g.Key, NbOccurrence = g.Count() }).ToList();
			return new
			{
				NbWords = nW,
				NbSentences = nS,
				NbParagraphs = map.Count,
				NbCharacters = aText.Length,
				NbCharacters_WithoutSpace = aText.Count(c => !char.IsWhiteSpace(c)),
				AverageNbWords_PerS = wps,
				AverageNbSyllables_PerW = spw,
				Readability_Flesch = nW == 0 ? 0 : (fr ? 207 : 206.835) - 1.015 * wps - (fr ? 73.6 : 84.6) * spw,
				Readability_GunningFog = nW == 0 ? 0 : 0.4 * (wps + 100.0 * syl.Count(x => x >= 3) / nW),
				// Seconds at 250 words a minute read and 150 spoken.
				TimeToRead = nW * 60.0 / 250,
				TimeToSpeech = nW * 60.0 / 150,
				Map_Sentences = map,
				VectSyllableNbWords = Enumerable.Range(1, nW == 0 ? 0 : 4).Select(n => new { NbSyllables = n, NbWords = syl.Count(x => Math.Min(x, 4) == n) }),
				VectExpOccurrence1 = Occurrences(1),
				VectExpOccurrence2 = Occurrences(2),
				VectExpOccurrence3 = Occurrences(3)
			};
		}
	}
}
