namespace Brironix.ERPAnalyser.Core
{
    public static class ProgressHelper
    {
        /// <summary>
        /// The timeout for work on OpenEdge databases, set from the /OpenEdgeTimeout argument.
        /// </summary>
        public static int OpenEdgeTimeoutInMinutes { get; set; }
    }
}
