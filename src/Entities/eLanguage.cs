/*
 * Languages the application tells apart: French and English.
 */
namespace LorbeLia.Entities
{
    public enum eLanguage
    {
        French, English
    }
}
