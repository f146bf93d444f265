using Foundation;

namespace LorbeLia.Account
{
    /// <summary>
    /// Keys of the page's getLoginData answer.
    /// </summary>
    public static class AccountConstants
    {
        public static readonly NSString EmailKey = new NSString("email");
        public static readonly NSString PasswordKey = new NSString("password");
    }
}
