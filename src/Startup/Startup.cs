using System;
using System.IO;
using Brironix.ERPAnalyser.Core;

namespace Brironix.ERPAnalyser.Startup
{
    /// <summary>
    /// Both methods change the process-wide Settings.Current, so callers serialise them.
    /// </summary>
    public static class Startup
    {
        /// <summary>
        /// Safe to call again; an existing backup data folder is kept.
        /// </summary>
        public static void Initialise()
        {
            Directory.CreateDirectory(Settings.Current.BackupDataDirectory);
        }

        /// <summary>
        /// Records the selection for the probes and starts an incomplete analysis dated now.
        /// </summary>
        public static ReportAnalysis SelectEnvironment(BrironixEnvironment environment, string siteID, bool isProduction, string docLinkConnectionString)
        {
            var settings = Settings.Current;
            settings.Environment = environment;
            settings.SiteID = siteID;
            settings.EnvironmentIsProduction = isProduction;
            settings.DocLinkConnectionString = docLinkConnectionString;

            var assembly = typeof(Startup).Assembly;
            return new ReportAnalysis
            {
                AnalysisDate = DateTime.Now,
                ERPAnalyserBuildDate = File.GetLastWriteTime(assembly.Location),
                ERPAnalyserType = "GUI",
                ERPAnalyserVersion = assembly.GetName().Version.ToString()
            };
        }
    }
}
