using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brironix.ERPAnalyser.Schema
{
    /// <summary>
    /// The report as the CloudFactory service stores it. Id and Version come from the service;
    /// the rest is copied from the analysis before upload.
    /// </summary>
    public class AnalyserReportV10Document
    {
        public string Id { get; set; }
        public int Version { get; set; }
        public int Status { get; set; }
        public Dictionary<string, object> Environment { get; set; }
        public Dictionary<string, object> Companies { get; set; }
        public Dictionary<string, object> Custom { get; set; }
        public Dictionary<string, object> Licenses { get; set; }
        public Dictionary<string, object> Other { get; set; }
        public DateTime AnalysisDate { get; set; }
        public DateTime ERPAnalyserBuildDate { get; set; }
        public string ERPAnalyserType { get; set; }
        public string ERPAnalyserVersion { get; set; }

        public string ToStringIndented()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
