/*
 * Holds twelve compile-time string constants in one static class, so every caller shares a single
 * spelling of each label.
 */
namespace JournalDal
{
    public static class CustomModuleNames
    {
        /// <summary>
        /// Several values differ from their identifiers by containing spaces, so the constant name
        /// itself cannot stand in for its text.
        /// </summary>
        public const string AffiliateDetails = "Affiliate Details";
        public const string Deals = "Deals";
        public const string Integrations = "Integrations";
        public const string AffiliateManagement = "Affiliate Management";
        public const string Finance = "Finance";
        public const string Settings = "Settings";
        public const string Organization = "Organization";
        public const string Translation = "Translation";
        public const string ETL = "ETL";
        public const string GoogleAuthenticator = "Google Authenticator";
        public const string Reports = "Reports";
        public const string UserDetails = "User Details";
    }
}
