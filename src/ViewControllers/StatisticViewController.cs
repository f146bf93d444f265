/*
 * Builds the statistics panel. Load shows a wait indicator, reads the editor text, sends it to the
 * grammar checker, fetches localized labels from the page and pushes a JSON list of sections back
 * through updateStatistics. GetSections turns the checker's JSON into those sections, taking every
 * label from the resource dictionary, and IntToTime formats reading and speaking durations. The
 * wait indicator is hidden both after the update and when resources are missing.
 */
using Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorbeLia.Entities.Statistic;
using LorbeLia.GrammarChecker;
using LorbeLia.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorbeLia.ViewControllers
{
	public class StatisticViewController
	{
		private readonly IScriptMessageNotificator notificator;
		private readonly BrimevoGrammarChecker checker;

		public StatisticViewController(IScriptMessageNotificator aNotificator, BrimevoGrammarChecker aChecker)
		{
			notificator = aNotificator;
			checker = aChecker;
		}

		/// <summary>
		/// The script calls are awaited in order, so updateStatistics runs only once statistics and
		/// resources are both ready. Because GetSections swallows errors, a malformed checker
		/// result still reaches the page as an empty section list.
		/// </summary>
		public async void Load()
		{
			await notificator.InvokeScriptAsync("showPleaseWait");

			var lResult = await notificator.InvokeScriptAsync("getText") as NSString;
			var lStatistic = await checker.CheckStats(lResult);

			var lResources = await notificator.InvokeScriptAsync("getResources", "statistic") as NSDictionary;
			if (lResources == null)
			{
				await notificator.InvokeScriptAsync("hidePleaseWait");
				return;
			}
			var lData = JsonConvert.SerializeObject(GetSections(lStatistic, lResources));

			await notificator.InvokeScriptAsync("updateStatistics", lData);
			await notificator.InvokeScriptAsync("hidePleaseWait");
		}

		/// <summary>
		/// Reads the StatText object; any exception while parsing, looking up keys or converting
		/// values lands in the catch, discarding every section built so far and returning an empty
		/// list.
		/// </summary>
		private List<StatSection> GetSections(string aInput, NSDictionary aResources)
		{
			try
			{
				var lStat = JObject.Parse(aInput);
				var lToken = lStat["StatText"];

				// Maps each entry of the named array to its expression and occurrence count;
				// callers copy the result into a List, so enumeration, and any failure, happens
				// inside the try.
				IEnumerable<StatItem> GetOccurrences(string token)
				{
					return lToken[token].Select(item => new StatItem
					{
						Title = item["ExpressionSt"].Value<string>(),
						Value1 = item["NbOccurrence"].Value<int>().ToString()
					});
				}

				var lSections = new List<StatSection>();

				// The summary section comes first whenever parsing succeeds. Doubles use the 0.##
				// format, so 12.346 shows as 12.35 and 4.0 as 4. Reading and speaking times are
				// cast to int before IntToTime, so 125.9 seconds becomes 125 and shows as 2min 5s.
				lSections.Add(new StatSection
				{
					ShowUpperBorder = false,
					IsLimitHeight = false,
					Items = new List<StatItem>
					{
						new StatItem { Title = (NSString)aResources["rs_Words"], Value1 = lToken["NbWords"].Value<int>().ToString() },
						new StatItem { Title = (NSString)aResources["rs_Sentences"], Value1 = lToken["NbSentences"].Value<int>().ToString() },
						new StatItem { Title = (NSString)aResources["rs_Paragraphs"], Value1 = lToken["NbParagraphs"].Value<int>().ToString() },
						new StatItem { Title = (NSString)aResources["rs_CharWithSpaces"], Value1 = lToken["NbCharacters"].Value<int>().ToString() },
						new StatItem { Title = (NSString)aResources["rs_CharWithoutSpaces"], Value1 = lToken["NbCharacters_WithoutSpace"].Value<int>().ToString() },
						new StatItem { Title = (NSString)aResources["rs_AvgWordsPerSentences"], Value1 = lToken["AverageNbWords_PerS"].Value<double>().ToString("0.##") },
						new StatItem { Title = (NSString)aResources["rs_AvgSyllablesPerWords"], Value1 = lToken["AverageNbSyllables_PerW"].Value<double>().ToString("0.##") },
						new StatItem { Title = (NSString)aResources["rs_ReadabilityIndFlesch"], Value1 = lToken["Readability_Flesch"].Value<double>().ToString("0.##") + " %", Tooltip = new[] { (NSString)aResources["rs_FleschIndInst1"], (NSString)aResources["rs_FleschIndInst2"], (NSString)aResources["rs_FleschIndInst3"], (NSString)aResources["rs_FleschIndInst4"] }.ToStrings() },
						new StatItem { Title = (NSString)aResources["rs_ReadabilityGunningFog"], Value1 = lToken["Readability_GunningFog"].Value<double>().ToString("0.##"), Tooltip = new[] { (NSString)aResources["rs_GunningFogIndInst1"],(NSString)aResources["rs_GunningFogIndInst2"],(NSString)aResources["rs_GunningFogIndInst3"] }.ToStrings() },
						new StatItem { Title = (NSString)aResources["rs_ReadingTime"], Value1 = IntToTime((int)lToken["TimeToRead"].Value<double>()), Tooltip = new[] { (NSString)aResources["rs_ReadingTimeInst1"], (NSString)aResources["rs_ReadingTimeInst2"] }.ToStrings() },
						new StatItem { Title = (NSString)aResources["rs_SpeakingTime"], Value1 = IntToTime((int)lToken["TimeToSpeech"].Value<double>()), Tooltip = new[] { (NSString)aResources["rs_SpeakingTimeInst1"], (NSString)aResources["rs_SpeakingTimeInst2"] }.ToStrings() }
					}
				});

				// Each element of Map_Sentences is itself enumerated, and the first value of each
				// inner entry is a type code: pc counts as short, pl as long, pi as interrogative,
				// and any other code is ignored.
				if (lToken["Map_Sentences"].Any())
				{
					int lLongCount = 0;
					int lShortCount = 0;
					int lInterCount = 0;
					foreach (var item in lToken["Map_Sentences"])
					{
						foreach (var subItem in item)
						{
							var lType = subItem.First().Value<string>();
							switch (lType)
							{
								case "pc":
									lShortCount++;
									break;
								case "pl":
									lLongCount++;
									break;
								case "pi":
									lInterCount++;
									break;
							}
						}
					}

					lSections.Add(new StatSection
					{
						Title = (NSString)aResources["rs_Sentences"],
						Items = new List<StatItem>
						{
							new StatItem { Title = (NSString)aResources["rs_LongSentence"], Value1 = lLongCount.ToString() },
							new StatItem { Title = (NSString)aResources["rs_ShortSentence"], Value1 = lShortCount.ToString() },
							new StatItem { Title = (NSString)aResources["rs_InterrogativesSentence"], Value1 = lInterCount.ToString() }
						}
					});
				}

				// Occurrence sections are added only for non-empty arrays; the dual and triple
				// word sections hide their upper border.
				if (lToken["VectExpOccurrence1"].Any())
				{
					lSections.Add(new StatSection
					{
						Title = (NSString)aResources["rs_WordPatternOccurence"],
						Items = new List<StatItem>(GetOccurrences("VectExpOccurrence1"))
					});
				}

				if (lToken["VectExpOccurrence2"].Any())
				{
					lSections.Add(new StatSection
					{
						Title = (NSString)aResources["rs_DualWordOccurance"],
						Items = new List<StatItem>(GetOccurrences("VectExpOccurrence2")),
						ShowUpperBorder = false
					});
				}

				if (lToken["VectExpOccurrence3"].Any())
				{
					lSections.Add(new StatSection
					{
						Title = (NSString)aResources["rs_TripleWordOccurance"],
						Items = new List<StatItem>(GetOccurrences("VectExpOccurrence3")),
						ShowUpperBorder = false
					});
				}

				if (lToken["VectSyllableNbWords"].Any())
				{
					// The total is a double, so the division below is floating point: 30 words out
					// of 120 gives 25%. A syllable count of 4 is labelled >= 4, every other count
					// as a plain number.
					double lSum = lToken["VectSyllableNbWords"].Sum(item => item["NbWords"].Value<int>());
					var lItems =
						lToken["VectSyllableNbWords"].Select(item => new StatItem
						{
							Title = item["NbSyllables"].Value<int>() == 4 ? ">= " + item["NbSyllables"].Value<int>() : item["NbSyllables"].Value<int>().ToString(),
							Value1 = (item["NbWords"].Value<int>() / lSum * 100).ToString("0.##") + "%",
							Value2 = item["NbWords"].Value<int>().ToString()
						}).ToList();

					lSections.Add(new StatSection
					{
						Title = (NSString)aResources["rs_AvgSyllablePWord"],
						Items = new List<StatItem>(lItems)
					});
				}

				return lSections;
			}
			catch
			{
				return new List<StatSection>();
			}
		}

		/// <summary>
		/// Splits seconds into hours, minutes and seconds, skipping zero parts: 3725 gives 1h 1min
		/// 5s, 90 gives 1min 30s with a leading space, and 0 or a negative value gives an empty
		/// string.
		/// </summary>
		private string IntToTime(int aSeconds)
		{
			var lResult = "";

			if (aSeconds >= 3600)
			{
				lResult += string.Format("{0}h", aSeconds / 3600);
				aSeconds = aSeconds % 3600;
			}
			if (aSeconds >= 60)
			{
				lResult += string.Format(" {0}min", aSeconds / 60);
				aSeconds = aSeconds % 60;
			}
			if (aSeconds > 0)
			{
				lResult += string.Format(" {0}s", aSeconds);
			}

			return lResult;
		}
	}
}
