/*
 * Holds the user's language, English variant and grammar options. The constructor seeds the
 * options from the default string in OptionKeys, Load overlays whatever the settings file holds,
 * and Save writes every property back. IsCfgExisted tells whether such a file has been found or
 * written.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace LorbeLia.Entities
{
    /// <summary>
    /// The user's settings, kept as JSON in the app's folder. Defaults are those of
    /// OptionKeys.DefaultOptions.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Language and InterfaceLanguage get no default in the constructor, so until a file sets
        /// them they hold the enums' zero value.
        /// </summary>
        public eLanguage Language { get; set; }
        public eLanguage InterfaceLanguage { get; set; }
        public eEnglishType EnglishType { get; set; }
        public bool IsSpellingRefrom { get; set; }
        public bool IsUnknownProperNouns { get; set; }
        public eSimpleGender GenderOfJe { get; set; }
        public eSimpleGender GenderOfTu { get; set; }
        public eSimpleGender GenderOfNous { get; set; }
        public eComplexGender GenderOfVous { get; set; }
        public ePluralGender GenderOfOn { get; set; }

        /// <summary>
        /// Keeps the flag out of the JSON, so a saved file can neither store it nor reset it during
        /// Load.
        /// </summary>
        [JsonIgnore]
        public bool IsCfgExisted { get; private set; }

        public AppSettings()
        {
            // Splits the "key:number|key:number" string into a map; for example
            // "Genre_Je:1|Genre_Tu:0" gives Genre_Je→1 and Genre_Tu→0. A repeated key or a part
            // without a colon throws here.
            var defaults = OptionKeys.DefaultOptions.Split('|').Select(item => item.Split(':')).ToDictionary(s => s[0], s => int.Parse(s[1]));
            GenderOfJe = (eSimpleGender)defaults[OptionKeys.GenderOfJe];
            GenderOfTu = (eSimpleGender)defaults[OptionKeys.GenderOfTu];
            GenderOfNous = (eSimpleGender)defaults[OptionKeys.GenderOfNous];
            GenderOfVous = (eComplexGender)defaults[OptionKeys.GenderOfVous];
            GenderOfOn = (ePluralGender)defaults[OptionKeys.GenderOfOn];
            // Only the value 1 gives true; 0 or any other number gives false.
            IsSpellingRefrom = defaults[OptionKeys.IsSpellingRefrom] == 1;
            IsUnknownProperNouns = defaults[OptionKeys.IsUnknownProperNouns] == 1;
            EnglishType = (eEnglishType)defaults[OptionKeys.EnglishType];
        }

        public void Load()
        {
            IsCfgExisted = File.Exists(AppConstants.SettingsPath);
            if (IsCfgExisted)
            {
                // PopulateObject only overwrites properties named in the file, so keys missing
                // from an older file keep the defaults set by the constructor.
                JsonConvert.PopulateObject(File.ReadAllText(AppConstants.SettingsPath), this);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(AppConstants.AppFolder);
            File.WriteAllText(AppConstants.SettingsPath, JsonConvert.SerializeObject(this));
            IsCfgExisted = true;
        }
    }
}
