namespace Brironix.ERPAnalyser.Core
{
    public static class DomainAccount
    {
        /// <summary>
        /// The current Windows account, e.g. BRIRONIX\jsmith.
        /// </summary>
        public static string Value => $@"{System.Environment.UserDomainName}\{System.Environment.UserName}";
    }
}
