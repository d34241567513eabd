/*
 * Tracks a publishing allowance. It holds how many items may be published, how many are already
 * published and how many are in use, with Available derived from them. A PublishAllowed of exactly
 * 10000 marks the license as unlimited.
 */
namespace DocumentWorkflowUpgradeUtility
{
    class GALicense
    {
        internal bool Registered { get; private set; }
        internal bool GALicensed { get; private set; }
        internal int PublishAllowed { get; private set; }
        internal int Published { get; set; }
        internal int Using { get; set; }
        internal int Available
        {
            get
            {
                if (IsUnlimited)
                    return 10000;

                // For example, PublishAllowed 5, Published 2 and Using 1 gives 2. Nothing clamps
                // the result, so it goes negative when the counts exceed the allowance.
                return PublishAllowed - Published - Using;
            }
        }
        internal bool IsUnlimited
        {
            get { return PublishAllowed.Equals(10000); }
        }
        internal GALicense(bool gaLicensed, int publishAllowed, bool registered)
        {
            GALicensed = gaLicensed;
            PublishAllowed = publishAllowed;
            Registered = registered;
            Published = 0;
            Using = 0;
        }
    }
}
