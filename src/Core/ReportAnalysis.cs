using System;
using System.Collections.Generic;

namespace Brironix.ERPAnalyser.Core
{
    public enum AnalysisStatus
    {
        Incomplete,
        Complete
    }

    /// <summary>
    /// What the probes find, section by section; the post processors then judge it. Each probe
    /// fills its own section, so probes running in parallel do not share a dictionary.
    /// </summary>
    public class ReportAnalysis
    {
        public AnalysisStatus Status { get; set; } = AnalysisStatus.Incomplete;
        public Dictionary<string, object> Environment { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> Companies { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> Custom { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> Licenses { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> Other { get; } = new Dictionary<string, object>();
        public DateTime? AnalysisDate { get; set; }
        public DateTime ERPAnalyserBuildDate { get; set; }
        public string ERPAnalyserType { get; set; }
        public string ERPAnalyserVersion { get; set; }
    }
}
