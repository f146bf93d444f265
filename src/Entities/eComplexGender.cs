/*
 * Gender and number combinations a word form can carry, with Undefined first.
 */
namespace LorbeLia.Entities
{
    public enum eComplexGender
    {
        Undefined, MaleSingular, FemaleSingular, MalePlural, FemalePlural, MaleFemaleSingular, MaleFemalePlural
    }
}
