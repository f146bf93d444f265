/*
 * Plural-only gender choices, numbered on their own, not like eComplexGender.
 */
namespace LorbeLia.Entities
{

    public enum ePluralGender
    {
        Undefined, MalePlural, FemalePlural, MaleFemalePlural
    }
}
