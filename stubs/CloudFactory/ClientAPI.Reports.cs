// Stand-in for the maker's CloudFactory client library: the site-name look-up and the report
// client. Reports are kept in the stand-in's folder (DefaultApiUrl.Value), one folder per site and
// report: <site ID>/<report ID>/, holding the uploaded files by cloud folder and the report
// document as Document.json. Written from its callers in this program.
using System;
using System.IO;
using Brironix.ERPAnalyser.Schema;

namespace Brironix.CloudFactory.ClientAPI
{
    public class SiteNameRetriever
    {
        private readonly string _emailAddress;
        private readonly Action<Action<string>> _withPassword;

        /// <param name="withPassword">Hands the password to its argument for just that call.</param>
        public SiteNameRetriever(string emailAddress, Action<Action<string>> withPassword)
        {
            _emailAddress = emailAddress;
            _withPassword = withPassword;
        }

        /// <summary>
        /// An unknown site fails with a 404 in the message, as from the real service.
        /// </summary>
        public string SiteNameFor(string siteID)
        {
            var data = CloudFactoryData.Read(DefaultApiUrl.Value);
            _withPassword(password => data.CheckCredentials(_emailAddress, password));
            return data.SiteName(siteID);
        }
    }

    public class AnalysisReportClient
    {
        private readonly string _apiUrl;
        private readonly string _siteFolder;
        private readonly string _emailAddress;
        private readonly string _password;

        public AnalysisReportClient(string apiUrl, int siteID, string emailAddress, string password)
        {
            _apiUrl = apiUrl;
            _siteFolder = Path.Combine(apiUrl, siteID.ToString());
            _emailAddress = emailAddress;
            _password = password;
        }

        public void Login()
        {
            CloudFactoryData.Read(_apiUrl).CheckCredentials(_emailAddress, _password);
        }

        /// <summary>
        /// Each new report of a site gets the next version number.
        /// </summary>
        public AnalyserReportV10Document CreateReport()
        {
            Directory.CreateDirectory(_siteFolder);
            var report = new AnalyserReportV10Document
            {
                Id = Guid.NewGuid().ToString(),
                Version = Directory.GetDirectories(_siteFolder).Length + 1
            };
            Directory.CreateDirectory(ReportFolder(report.Id));
            return report;
        }

        /// <returns>The file's name in its cloud folder.</returns>
        public string UploadFile(string localFilePath, string cloudFolder, string reportId)
        {
            var folder = Path.Combine(ReportFolder(reportId), cloudFolder);
            Directory.CreateDirectory(folder);
            var cloudFilename = Path.GetFileName(localFilePath);
            File.Copy(localFilePath, Path.Combine(folder, cloudFilename), true);
            return cloudFilename;
        }

        public void UpdateReport(AnalyserReportV10Document report)
        {
            File.WriteAllText(Path.Combine(ReportFolder(report.Id), "Document.json"), report.ToStringIndented());
        }

        private string ReportFolder(string reportId) => Path.Combine(_siteFolder, reportId);
    }
}
