/*
 * Holds option keys and default option strings, written as key:value pairs separated by '|'.
 */
namespace LorbeLia.Entities
{
    public static class OptionKeys
    {
        /// <summary>
        /// These are the default global options. The user defaults below repeat RefOrth, ShowUPSol
        /// and UsBr and add more keys.
        /// </summary>
        public const string DefaultOptions = "Genre_Je:0|Genre_Tu:0|Genre_Nous:0|Genre_Vous:0|Genre_On:0|RefOrth:0|ShowUPSol:1|UsBr:-1";
        public const string DefaultUserOptions = "RefOrth:0|ShowUPSol:1|UsBr:-1|RepMin:3|GapRep:3|AllWords:0|FamilyWords:0|MinPhLg:30|MinPhCt:5|Ttr:250|Tts:150";
        public const string GenderOfJe = "Genre_Je";
        public const string GenderOfTu = "Genre_Tu";
        public const string GenderOfNous = "Genre_Nous";
        public const string GenderOfVous = "Genre_Vous";
        public const string GenderOfOn = "Genre_On";
        public const string IsSpellingRefrom = "RefOrth";
        public const string EnglishType = "UsBr";
        public const string IsUnknownProperNouns = "ShowUPSol";
    }
}
