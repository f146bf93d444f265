/*
 * English variant, where All is -1, British is 0 and American is 1.
 */
namespace LorbeLia.Entities
{
    public enum eEnglishType
    {
        All = -1, BritishEnglish, AmericanEnglish
    }
}
