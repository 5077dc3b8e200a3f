namespace Brironix.ERPAnalyser.GUI
{
    /// <summary>
    /// Initializing comes first, so it is the stage of a view model that has not started yet.
    /// </summary>
    public enum AnalysisStage
    {
        Initializing,
        RunningProcessors,
        CreatingReport,
        UploadingAssets,
        UploadingReport,
        Failed,
        Succeeded
    }
}
