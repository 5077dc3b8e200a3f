/*
 * Each test records a selection through Startup, runs every probe and then every post processor
 * against one analysis, and checks the sections, status, exceptions and log file that result.
 * Probes read the selection from Settings.Current rather than from the analysis, so
 * SelectEnvironment has to come before RunProcessors. The last test deletes the backup folder that
 * holds the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Detection;
using Brironix.ERPAnalyser.Schema;
using Xunit;

// The tests share Settings.Current, as the windows of one process do.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brironix.ERPAnalyser.Tests
{
    /// <summary>
    /// The analysis below the window, joined as AnalysisWindowViewModel.RunProbesAndPostProcessors
    /// joins it.
    /// </summary>
    public class AnalysisTests
    {
        /// <summary>
        /// Writes to the shared log file, so the first test can find the Running line there.
        /// </summary>
        class Logger : ILogger
        {
            public void Log(LogEntry entry) => Settings.Current.LogFileWriter.Add(entry);
        }

        /// <summary>
        /// Post processors start only after RunAllProbes returns, because StatusPostProcessor
        /// judges the Environment section the probes fill.
        /// </summary>
        static ProbeLoader RunProcessors(ReportAnalysis analysis, out int completedProbes)
        {
            var probeLoader = new ProbeLoader(new Logger());
            var postProcessorLoader = new PostProcessorLoader(new Logger());
            var completed = 0;
            // ProbeCompleted can fire from several Parallel.ForEach threads at once, so the count
            // is raised atomically.
            probeLoader.ProbeCompleted += () => Interlocked.Increment(ref completed);
            probeLoader.LoadProbes();
            postProcessorLoader.LoadPostProcessors();

            probeLoader.RunAllProbes(analysis);
            postProcessorLoader.RunAllPostProcessors(analysis);
            Utils.AddLogFilesToAnalysis(analysis);

            completedProbes = completed;
            return probeLoader;
        }

        [Fact]
        public void AnalysisReportsTheSelectionWithoutCredentialsAndAddsItsLogFile()
        {
            Startup.Startup.Initialise();
            // The DocLink string carries a user ID and password, yet the expected section below
            // holds only its server and database.
            var analysis = Startup.Startup.SelectEnvironment(BrironixEnvironments.All[0], "1001", true,
                "Data Source='docserver';Initial Catalog='DocLink2';UID='analyser';PWD='secret';");

            var probeLoader = RunProcessors(analysis, out var completedProbes);

            Assert.Empty(probeLoader.GetExceptions());
            // Every loaded probe raised ProbeCompleted exactly once.
            Assert.Equal(probeLoader.AvailableProbes, completedProbes);
            // SqlServer and SqlDatabase come from the connection string of the first entry in
            // Environments.json.
            Assert.Equal(new Dictionary<string, object>
            {
                ["EnvironmentName"] = "ERP10",
                ["SiteID"] = "1001",
                ["IsProduction"] = true,
                ["SqlServer"] = "localhost",
                ["SqlDatabase"] = "ERP10",
                ["DocLinkServer"] = "docserver",
                ["DocLinkDatabase"] = "DocLink2"
            }, analysis.Environment);
            // Complete because StatusPostProcessor found a non-empty Environment section.
            Assert.Equal(AnalysisStatus.Complete, analysis.Status);
            Assert.Equal("GUI", analysis.ERPAnalyserType);

            // FindAllInstancesOf walks the analysis's dictionaries and lists, and its only
            // FileAsset is the log that AddLogFilesToAnalysis added.
            var logFile = Assert.Single(Utils.FindAllInstancesOf<FileAsset>(analysis));
            Assert.Equal("Logs", logFile.CloudFolder);
            // ProcessorLoader logs this before each run, with the full class name, not the short
            // one.
            Assert.Contains("[Information] Running EnvironmentProbe", File.ReadAllText(logFile.LocalFilePath));
        }

        [Fact]
        public void AFailedProbeIsKeptUnderItsNameAndLeavesTheAnalysisIncomplete()
        {
            Startup.Startup.Initialise();
            // A null environment makes EnvironmentProbe throw before it writes anything.
            var analysis = Startup.Startup.SelectEnvironment(null, "1001", false, null);

            var probeLoader = RunProcessors(analysis, out var completedProbes);

            var failure = Assert.Single(probeLoader.GetExceptions());
            // The Probe suffix is dropped, so EnvironmentProbe gives Environment.
            Assert.Equal("Environment", failure.Key);
            Assert.IsType<InvalidOperationException>(failure.Value);
            // The failed probe still counts, since completion is raised in a finally block.
            Assert.Equal(1, completedProbes);
            // With the Environment section empty, StatusPostProcessor leaves the default
            // Incomplete.
            Assert.Equal(AnalysisStatus.Incomplete, analysis.Status);
        }

        [Fact]
        public void EnvironmentsComeFromTheShippedFileInItsOrder()
        {
            // Index 0, which the first test selects, is ERP10.
            Assert.Equal(new[] { "ERP10", "ERP10Test" }, BrironixEnvironments.All.Select(environment => environment.EnvironmentName));
        }

        [Fact]
        public void CleanupRemovesTheBackupFolderAndItsLog()
        {
            // Add creates the folder when it is missing, so the file exists even without
            // Initialise.
            Settings.Current.LogFileWriter.Add(new LogEntry(LoggingEventType.Warning, "before cleanup", null));
            Assert.True(File.Exists(Settings.Current.LogFileWriter.FilePath));

            // Deletes recursively, taking the log with it; a later Add recreates the folder.
            Settings.Current.CleanupBackupDirectory();

            Assert.False(Directory.Exists(Settings.Current.BackupDataDirectory));
        }
    }
}
