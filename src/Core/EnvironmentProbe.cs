using System;
using System.Data.SqlClient;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// Reports the selection recorded at startup. Only the server and database are taken from
    /// each connection string, so no user name or password goes into the report.
    /// </summary>
    public class EnvironmentProbe : IProbe
    {
        public void Run(ReportAnalysis analysis)
        {
            var settings = Settings.Current;
            if (settings.Environment == null)
            {
                throw new InvalidOperationException("No environment has been selected.");
            }

            var sql = new SqlConnectionStringBuilder(settings.Environment.SQLDefaultConnectionString);
            analysis.Environment["EnvironmentName"] = settings.Environment.EnvironmentName;
            analysis.Environment["SiteID"] = settings.SiteID;
            analysis.Environment["IsProduction"] = settings.EnvironmentIsProduction;
            analysis.Environment["SqlServer"] = sql.DataSource;
            analysis.Environment["SqlDatabase"] = sql.InitialCatalog;

            if (settings.DocLinkConnectionString != null)
            {
                var docLink = new SqlConnectionStringBuilder(settings.DocLinkConnectionString);
                analysis.Environment["DocLinkServer"] = docLink.DataSource;
                analysis.Environment["DocLinkDatabase"] = docLink.InitialCatalog;
            }
        }
    }
}
