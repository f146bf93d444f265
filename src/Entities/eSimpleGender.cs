/*
 * Singular gender choices, with Undefined as the default zero value.
 */
namespace LorbeLia.Entities
{
    public enum eSimpleGender
    {
        Undefined, Male, Female
    }
}
