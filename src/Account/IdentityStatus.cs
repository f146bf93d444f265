/*
 * Lists the results an identity or login check can report.
 */
namespace LorbeLia.Account
{
    public enum IdentityStatus
    {
        True, TimeExpired, InscriptionSimple, SessionActive, NotExistingId, InvalidPassword, InactivatedAccount
    }
}
