/*
 * Carries the chosen environment between windows. Every value is fixed at construction except
 * DocLinkConnectionString, which can be set afterwards and is read by the analysis view model's
 * Initialize.
 */
using Brironix.ERPAnalyser.Core;

namespace Brironix.ERPAnalyser.GUI
{
    public class SelectedEnvironment
    {
        public BrironixEnvironment Value { get; }
        public string SiteID { get; }
        public bool IsProductionEnvironment { get; }
        public bool HasDocLink { get; }
        public string DocLinkConnectionString { get; set; }

        public SelectedEnvironment(BrironixEnvironment value, string siteID, bool isProductionEnvironment, bool hasDocLink)
        {
            this.Value = value;
            this.SiteID = siteID;
            this.IsProductionEnvironment = isProductionEnvironment;
            this.HasDocLink = hasDocLink;
        }
    }
}
