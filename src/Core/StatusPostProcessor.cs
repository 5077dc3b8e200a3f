namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// An analysis is complete once the Environment probe has filled its section; otherwise it
    /// stays incomplete.
    /// </summary>
    public class StatusPostProcessor : IPostProcessor
    {
        public void Run(ReportAnalysis analysis)
        {
            if (analysis.Environment.Count > 0)
            {
                analysis.Status = AnalysisStatus.Complete;
            }
        }
    }
}
