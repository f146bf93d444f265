/*
 * Exercises the app's settings persistence, the settings page controller, and the string and
 * script helpers. The settings tests use the real settings file and Globals, so they depend on
 * each other's saved state. The controller talks to a PageDouble, and its Answer decides what the
 * page returns.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using Foundation;
using Newtonsoft.Json.Linq;
using Xunit;
using LorbeLia.Account;
using LorbeLia.Entities;
using LorbeLia.Native;
using LorbeLia.Utils;
using LorbeLia.ViewControllers;

namespace LorbeLia.Tests
{
    public class SettingsAndUtilitiesTests
    {
        [Fact]
        public void AppSettingsAreSavedAndLoadedAgain()
        {
            // Removing the file first makes Load fall back to defaults, which the next three
            // assertions check.
            File.Delete(AppConstants.SettingsPath);
            var settings = new AppSettings();
            settings.Load();
            Assert.False(settings.IsCfgExisted);
            Assert.True(settings.IsUnknownProperNouns);
            Assert.Equal(eEnglishType.All, settings.EnglishType);

            settings.Language = eLanguage.English;
            settings.GenderOfVous = eComplexGender.FemalePlural;
            settings.IsSpellingRefrom = true;
            settings.Save();

            // A fresh AppSettings reading the same file proves the values reached disk and were
            // not just held in the object.
            var loaded = new AppSettings();
            loaded.Load();
            Assert.True(loaded.IsCfgExisted);
            Assert.Equal(eLanguage.English, loaded.Language);
            Assert.Equal(eComplexGender.FemalePlural, loaded.GenderOfVous);
            Assert.True(loaded.IsSpellingRefrom);
        }

        [Fact]
        public async Task SettingsViewSavesThePageAnswerAndLoadsItBack()
        {
            var page = new PageDouble();
            var controller = new SettingsViewController(page);
            int changes = 0;
            controller.SettingsChanged += (s, e) => changes++;

            // Genders alone are kept but raise nothing; a number outside its enum is Undefined.
            page.Answer = name => Dict("genderJE", new NSString("2"), "genderVOUS", new NSString("9"), "genderON", new NSString("3"));
            // With only gender keys, SettingsChanged is not raised, but the values still reach the
            // global settings.
            await controller.Save(false);
            Assert.Equal(0, changes);
            Assert.Equal(eSimpleGender.Female, Globals.GetSettings().GenderOfJe);
            Assert.Equal(eComplexGender.Undefined, Globals.GetSettings().GenderOfVous);
            Assert.Equal(ePluralGender.MaleFemalePlural, Globals.GetSettings().GenderOfOn);

            page.Answer = name => Dict("correctionLanguage", new NSString("en"), "vocabulary", new NSString("1"),
                "isSpellingReform", NSObject.FromObject(true), "isShowSolutions", NSObject.FromObject(false));
            // Language, vocabulary and the two flags count as a change, so this save raises the
            // event once, and vocabulary 1 maps to AmericanEnglish.
            await controller.Save(false);
            Assert.Equal(1, changes);
            Assert.True(controller.IsSaved);
            var saved = new AppSettings();
            saved.Load();
            Assert.Equal(eLanguage.English, saved.Language);
            Assert.Equal(eEnglishType.AmericanEnglish, saved.EnglishType);

            // Load sends the current settings to the page as JSON via setSettings, and genderJE 2
            // there shows that the first save survived the second.
            await controller.Load(false);
            Assert.False(controller.IsSaved);
            var json = JObject.Parse(page.ArgOf("setSettings"));
            Assert.Equal("en", (string)json["correctionLanguage"]);
            Assert.Equal(1, (int)json["vocabulary"]);
            Assert.True((bool)json["isSpellingReform"]);
            Assert.False((bool)json["isShowSolutions"]);
            Assert.Equal(2, (int)json["genderJE"]);
        }

        [Fact]
        public void ScriptArgumentsAreScriptLiterals()
        {
            Assert.Equal("showPleaseWait()", ScriptUtilities.GetScript("showPleaseWait"));
            Assert.Equal("f(\"a \\\"b\\\" \\\\ c\\nd\",true,\"ns\",null)",
                ScriptUtilities.GetScript("f", "a \"b\" \\ c\nd", true, new NSString("ns"), null));
        }

        [Fact]
        public void StringExtensionsEdgeCases()
        {
            // The text is over 100,000 characters with non-ASCII characters in the middle, and
            // Encode must match Uri.EscapeDataString on the whole string.
            string text = new string('a', 65517) + "é ü" + new string('b', 40000);
            Assert.Equal(Uri.EscapeDataString(text), text.Encode());
            // Empty input yields IdentityStatus.True and a null date, while unparsable text yields
            // DateTime.MinValue rather than null.
            Assert.Equal(IdentityStatus.True, "".ToEnum<IdentityStatus>());
            Assert.Null("".ToDateTime());
            Assert.Equal(DateTime.MinValue, "not a date".ToDateTime());
            Assert.Equal(eEnglishType.All, "7".GetEnglishType());
        }

        [Fact]
        public void QueryStringRepeatsAKeyForEachValue()
        {
            var values = new NameValueCollection { { "a", "1" }, { "a", "x y" }, { "b", "é&" } };
            // Values are UTF-8 percent-encoded: a space becomes %20, é becomes %C3%A9 and &
            // becomes %26.
            Assert.Equal("a=1&a=x%20y&b=%C3%A9%26", values.ToQueryString());
        }

        /// <summary>
        /// Builds an NSDictionary from alternating string keys and NSObject values; an odd count
        /// throws at i + 1, and a repeated key keeps its last value.
        /// </summary>
        static NSDictionary Dict(params object[] aKeysAndValues)
        {
            var items = new System.Collections.Generic.Dictionary<NSObject, NSObject>();
            for (int i = 0; i < aKeysAndValues.Length; i += 2)
            {
                items[new NSString((string)aKeysAndValues[i])] = (NSObject)aKeysAndValues[i + 1];
            }
            return new NSDictionary(items);
        }
    }
}
