using Autodesk.Inventor.Cgt;

namespace SharedViews
{
    public enum LicensingStatus
    {
        NotEntitled = 0,
        EntitledSubscriptionUser = 1
    }

    /// <summary>
    /// Decides whether the user may create shared views: entitled when either the entitlement check
    /// or the subscription check reports an active subscription at this version.
    /// </summary>
    public class SharedViewsLicensing
    {
        /// <summary>
        /// The numbers the page gets from GetIsEntitled.
        /// </summary>
        public enum SVLicensingStatus
        {
            NotEntitled = LicensingStatus.NotEntitled,
            Entitled = LicensingStatus.EntitledSubscriptionUser
        }

        private readonly ISubscriptionStatusCheck _entitlementCheck;
        private readonly ISubscriptionStatusCheck _subscriptionCheck;

        public SharedViewsLicensing(ISubscriptionStatusCheck entitlementCheck, ISubscriptionStatusCheck subscriptionCheck)
        {
            _entitlementCheck = entitlementCheck;
            _subscriptionCheck = subscriptionCheck;
        }

        public LicensingStatus GetLicensingStatus()
        {
            if (_entitlementCheck.SubscriptionStatus == StatusEnum.kSubscriptionActiveAtVersionStatus
                || _subscriptionCheck.SubscriptionStatus == StatusEnum.kSubscriptionActiveAtVersionStatus)
            {
                return LicensingStatus.EntitledSubscriptionUser;
            }
            return LicensingStatus.NotEntitled;
        }
    }
}
