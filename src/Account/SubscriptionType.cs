namespace LorbeLia.Account
{
    /// <summary>
    /// Subscription kinds. Every plan has a separate expired member placed right after it, so the
    /// order pairs each active state with its expired state.
    /// </summary>
    public enum SubscriptionType
    {
        // Not Available
        NOT_AVAILABLE,
        // Trial
        TRIAL,
        TRIAL_EXPIRED,
        // 1 Month
        P1M,
        P1M_EXPIRED,
        // 1 Month renewable automatically
        P1M_RA,
        P1M_RA_EXPIRED,
        // 3 Months
        P3M,
        P3M_EXPIRED,
        // 3 Months renewable automatically
        P3M_RA,
        P3M_RA_EXPIRED,
        // 1 year
        P1A,
        P1A_EXPIRED,
        // 1 year renewable automatically
        P1A_RA,
        P1A_RA_EXPIRED
    }
}
