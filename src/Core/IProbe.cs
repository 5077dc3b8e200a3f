namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// A probe reads one part of the environment into its section of the analysis. Every class of
    /// the program that implements it is found and run by the ProbeLoader.
    /// </summary>
    public interface IProbe
    {
        void Run(ReportAnalysis analysis);
    }

    /// <summary>
    /// A post processor runs after every probe has finished and works on what they found.
    /// </summary>
    public interface IPostProcessor
    {
        void Run(ReportAnalysis analysis);
    }
}
