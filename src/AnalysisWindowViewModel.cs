/*
 * Runs one analysis and exposes its progress and logs to the window through data binding.
 * StartAnalysis does everything on a background thread: startup and environment selection, then
 * probes, then post processors, then, with the user's password, login, report creation, file asset
 * uploads and the final report upload. Each change of stage or counter raises change notifications
 * for the derived progress properties, and counters bumped from worker callbacks each have their
 * own lock. Log entries go to the log file at once and reach the bound collections on the UI
 * dispatcher. Initialize must run before StartAnalysis, because the run reads the site,
 * environment and connection string it stores.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Brironix.CloudFactory.ClientAPI;
using Brironix.CloudFactory.Shared.GUI;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Schema;

namespace Brironix.ERPAnalyser.GUI
{
    public class AnalysisWindowViewModel : ViewModelBase, ILogger
    {
        /// <summary>
        /// Matched case-insensitively against the process's command-line arguments. The rest of the
        /// argument must be a whole number, which is stored as the timeout in minutes.
        /// </summary>
        private const string OpenEdgeTimeoutArgumentPrefix = "/OpenEdgeTimeout=";

        public ObservableCollection<string> SummaryLog { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> VerboseLog { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Starts true and is flipped by ToggleLogType; the window reads it to pick which list view
        /// to scroll.
        /// </summary>
        public bool ShowSummaryLog { get; private set; } = true;

        /// <summary>
        /// Each event starts with an empty handler, so Invoke works even when the window has
        /// subscribed nothing.
        /// </summary>
        public event Action VisibleLogChanged = () => { };

        public event Action AboutBoxRequested = () => { };
        public event Action CloseRequested = () => { };

        /// <summary>
        /// ShowSummaryLog is updated and raised before VisibleLogChanged fires, so the window's
        /// scroll handler already sees the new value.
        /// </summary>
        public ICommand ToggleLogType => new ActionBasedCommand(() =>
        {
            ShowSummaryLog = !ShowSummaryLog;
            RaisePropertyChanged(nameof(ShowSummaryLog));
            VisibleLogChanged.Invoke();
        });

        public ICommand ShowAboutBox => new ActionBasedCommand(() => AboutBoxRequested.Invoke());

        /// <summary>
        /// Stage's setter does not notify for this property, so ReportFailure and ReportSuccess
        /// raise it explicitly.
        /// </summary>
        public bool Finished => Stage == AnalysisStage.Failed || Stage == AnalysisStage.Succeeded;

        public ICommand Close => new ActionBasedCommand(() => CloseRequested.Invoke());

        private AnalysisStage _stage;
        private int _completedProbes;
        private int _completedPostProcessors;
        private int _uploadedAssets;

        public string ProgressText
        {
            get
            {
                switch (Stage)
                {
                    case AnalysisStage.Initializing:
                        return "Initializing";
                    case AnalysisStage.RunningProcessors:
                        return $"{CompletedProbes} of {ProbesToRun} probes completed, {CompletedPostProcessors} of {PostProcessorsToRun} post processors completed";
                    case AnalysisStage.CreatingReport:
                        return "Creating report";
                    case AnalysisStage.UploadingAssets:
                        return $"Uploaded {UploadedAssets} of {AssetsToUpload} files";
                    case AnalysisStage.UploadingReport:
                        return "Uploading report";
                    case AnalysisStage.Failed:
                        return "Failed";
                    case AnalysisStage.Succeeded:
                        return "Finished";
                    default:
                        return "";
                }
            }
        }

        public decimal ProgressPercentage
        {
            get
            {
                switch (Stage)
                {
                    case AnalysisStage.RunningProcessors:
                        var completedProcessors = CompletedProbes + CompletedPostProcessors;
                        var totalProcessors = ProbesToRun + PostProcessorsToRun;
                        // Probes and post processors are counted together. For example, 3 of 5
                        // probes and 1 of 3 post processors done gives 4 of 8, which is 50.
                        return (decimal)completedProcessors / totalProcessors * 100;
                    case AnalysisStage.UploadingAssets:
                        // Example: 6 of 8 files uploaded gives 75. With no files to upload
                        // there is nothing left to do, so it gives 100.
                        return AssetsToUpload == 0 ? 100 : (decimal)UploadedAssets / AssetsToUpload * 100;
                    case AnalysisStage.Succeeded:
                        return 100;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// These stages have no countable steps, so the bar is shown as indeterminate for them.
        /// </summary>
        public bool ProgessIsIndeterminate => Stage == AnalysisStage.Initializing
                                              || Stage == AnalysisStage.CreatingReport
                                              || Stage == AnalysisStage.UploadingReport;

        /// <summary>
        /// Assigning Stage or any counter refreshes all three progress properties. The totals do
        /// not notify, so they must be set before the stage or counter changes;
        /// RunProbesAndPostProcessors and UploadAssets both keep that order.
        /// </summary>
        private AnalysisStage Stage
        {
            get => _stage;
            set
            {
                _stage = value;
                UpdateProgress();
            }
        }

        private int CompletedProbes
        {
            get => _completedProbes;
            set
            {
                _completedProbes = value;
                UpdateProgress();
            }
        }

        private int ProbesToRun { get; set; }

        private int CompletedPostProcessors
        {
            get => _completedPostProcessors;
            set
            {
                _completedPostProcessors = value;
                UpdateProgress();
            }
        }

        private int PostProcessorsToRun { get; set; }
        private int UploadedAssets
        {
            get => _uploadedAssets;
            set
            {
                _uploadedAssets = value;
                UpdateProgress();
            }
        }

        private int AssetsToUpload { get; set; }

        /// <summary>
        /// This is called from whichever thread changed the value, including background and upload
        /// worker threads.
        /// </summary>
        private void UpdateProgress()
        {
            RaisePropertyChanged(
                nameof(ProgressText),
                nameof(ProgressPercentage),
                nameof(ProgessIsIndeterminate)
            );
        }

        public string SiteIDText => $"Site ID: {SiteID}";
        private string SiteID { get; set; }

        /// <summary>
        /// The null-conditional lets this render as just the label before Initialize has set
        /// Environment.
        /// </summary>
        public string EnvironmentText => $"Environment: {Environment?.EnvironmentName}"; 
        private BrironixEnvironment Environment { get; set; }
        private bool EnvironmentIsProduction { get; set; }

        private string DocLinkConnectionString { get; set; }

        public string UserEmailAddress => UserData.EmailAddress;

        /// <summary>
        /// Each counter has its own lock because ++ is a read, add and write, and completions can
        /// arrive from several threads at once, as uploads do under Parallel.ForEach.
        /// </summary>
        private object CompletedProbesUpdateLock { get; } = new object();
        private object CompletedPostProcessorsUpdateLock { get; } = new object();
        private object UploadedAssetsUpdateLock { get; } = new object();

        /// <summary>
        /// Copies the chosen environment into private state for the background run, then refreshes
        /// the two header texts.
        /// </summary>
        public void Initialize(SelectedEnvironment environment)
        {
            this.SiteID = environment.SiteID;
            this.Environment = environment.Value;
            this.EnvironmentIsProduction = environment.IsProductionEnvironment;
            this.DocLinkConnectionString = environment.DocLinkConnectionString;
            RaisePropertyChanged(nameof(SiteIDText), nameof(EnvironmentText));
        }

        public void StartAnalysis()
        {
            BackgroundDispatcher.RunInBackground(() =>
            {
                try
                {
                    // A null analysis skips the processors and all uploads, but the run still ends
                    // in ReportSuccess.
                    Initialize(out ReportAnalysis analysis);
                    if (analysis != null)
                    {
                        RunProbesAndPostProcessors(analysis);
                        // The password is available as a string only inside this callback, and the
                        // client built from it is created and used only here.
                        UserData.Password.WithContents((passwordAsString) => {
                            var client = NewReportClient(UserData.EmailAddress, passwordAsString);
                            var report = CreateReport(client);
                            if (!AssetUploads.AreDisabled) {
                                UploadAssets(analysis, report.Id, client);
                            }
                            UploadReport(report, analysis, client);
                        });
                    }
                    ReportSuccess();
                }
                catch (Exception exception)
                {
                    ReportFailure(exception);
                }
            });
        }

        private void Initialize(out ReportAnalysis report)
        {
            SetOpenEdgeTimeout();
            // Holding the shared StartupLock makes startup initialisation and environment
            // selection run one thread at a time.
            lock (StartupLock.Value)
            {
                Startup.Startup.Initialise();
                this.LogInformation("Running Analyser");
                report = Startup.Startup.SelectEnvironment(Environment, SiteID, EnvironmentIsProduction, DocLinkConnectionString);
            }
        }

        private void SetOpenEdgeTimeout()
        {
            var openEdgeTimeoutArgs = System.Environment.GetCommandLineArgs()
                .Where(arg => arg.StartsWith(OpenEdgeTimeoutArgumentPrefix, StringComparison.InvariantCultureIgnoreCase))
                .ToList();
            // Two or more matching arguments throw, and StartAnalysis's catch turns that into a
            // failed run.
            if (openEdgeTimeoutArgs.Count > 1)
            {
                throw new InvalidDataException($"Multiple /OpenEdgeTimeout arguments were specified: {string.Join(", ", openEdgeTimeoutArgs)}. Please specify only one.");
            }

            if (openEdgeTimeoutArgs.Count == 1)
            {
                var timeoutString = openEdgeTimeoutArgs.Single()
                    .Substring(OpenEdgeTimeoutArgumentPrefix.Length);
                // For example, the prefix followed by 30 yields 30, while an empty or non-numeric
                // remainder throws. Without the argument, the helper's timeout is left unchanged.
                if (!int.TryParse(timeoutString, out var timeout))
                {
                    throw new InvalidDataException($"Couldn't parse /OpenEdgeTimeout value \"{timeoutString}\". " +
                                                   "Expected a whole number.");
                }
                ProgressHelper.OpenEdgeTimeoutInMinutes = timeout;
            }
        }

        private void RunProbesAndPostProcessors(ReportAnalysis analysis)
        {
            InitializeProcessorLoaders(out var probeLoader, out var postProcessorLoader);
            ProbesToRun = probeLoader.AvailableProbes;
            PostProcessorsToRun = postProcessorLoader.AvailablePostProcessors;
            Stage = AnalysisStage.RunningProcessors;

            probeLoader.RunAllProbes(analysis);
            // Failures of individual probes are collected by the loader and only logged, so one
            // failing probe does not stop the run; post processors are handled the same way below.
            foreach (var probeException in probeLoader.GetExceptions())
            {
                LogException(probeException.Value, $"Exception thrown from {probeException.Key} probe: ");
            }
            LogInformation("Probes Finished");

            postProcessorLoader.RunAllPostProcessors(analysis);
            foreach (var postProcessorException in postProcessorLoader.GetExceptions())
            {
                LogException(postProcessorException.Value, $"Exception thrown from {postProcessorException.Key} post processor: ");
            }
            LogInformation("Post Processors Finished");

            Utils.AddLogFilesToAnalysis(analysis);
        }

        private void InitializeProcessorLoaders(out ProbeLoader probeLoader, out PostProcessorLoader postProcessorLoader)
        {
            probeLoader = new ProbeLoader(this);
            postProcessorLoader = new PostProcessorLoader(this);

            // Each completion goes through the counter's setter under its lock, which also
            // refreshes the progress text and percentage.
            probeLoader.ProbeCompleted += () =>
            {
                lock (CompletedProbesUpdateLock)
                {
                    CompletedProbes++;
                }
            };

            postProcessorLoader.PostProcessorCompleted += () =>
            {
                lock (CompletedPostProcessorsUpdateLock)
                {
                    CompletedPostProcessors++;
                }
            };

            probeLoader.LoadProbes();
            postProcessorLoader.LoadPostProcessors();
        }

        private AnalysisReportClient NewReportClient(string emailAddress, string password)
        {
            // int.Parse throws if SiteID is not a whole number, and that surfaces as a failed run.
            return new AnalysisReportClient(
                DefaultApiUrl.Value,
                int.Parse(SiteID),
                emailAddress,
                password
            );
        }

        private AnalyserReportV10Document CreateReport(AnalysisReportClient client)
        {
            Stage = AnalysisStage.CreatingReport;
            LogInformation("Creating New Report");
            // Login has to happen before CreateReport. The returned document's Id is the target
            // for every later upload.
            client.Login();
            var document = client.CreateReport();
            LogInformation($"New ReportID {document.Id} Version {document.Version}");
            return document;
        }

        private void UploadAssets(ReportAnalysis analysis, string documentId, AnalysisReportClient client)
        {
            // The asset list is materialised first, so AssetsToUpload is fixed before the stage
            // switches and the percentage is computed.
            var filesToUpload = Utils.FindAllInstancesOf<FileAsset>(analysis).ToList();
            AssetsToUpload = filesToUpload.Count;
            Stage = AnalysisStage.UploadingAssets;
            LogInformation($"Uploading {AssetsToUpload} Files");
            // At most two uploads run at once, and Parallel.ForEach returns only after all of them
            // have finished.
            const int maxUploadParallelism = 2;
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxUploadParallelism };
            Parallel.ForEach(filesToUpload, parallelOptions, (file) =>
            {
                try
                {
                    // The returned cloud name is stored on the asset object inside the analysis
                    // before UploadReport copies the analysis parts into the report.
                    file.CloudFilename = client.UploadFile(file.LocalFilePath, file.CloudFolder, documentId);

                    lock (UploadedAssetsUpdateLock)
                    {
                        UploadedAssets++;
                    }
                }
                catch (Exception exception)
                {
                    // A failed file is logged and skipped while the loop goes on. It is not
                    // counted, so the "Successfully Uploaded" total can be lower than
                    // AssetsToUpload. Only an exact AggregateException is unwrapped, after its
                    // inner exception's stack trace is preserved.
                    if (exception.GetType() == typeof(AggregateException) && exception.InnerException != null)
                    {
                        Utils.PreserveStackTrace(exception.InnerException);
                        exception = exception.InnerException;
                    }
                    LogException(exception, $"Exception thrown while uploading {file.LocalFilePath}: ");
                }
            });
            LogInformation($"Successfully Uploaded {UploadedAssets} Files");
        }

        private void UploadReport(AnalyserReportV10Document report, ReportAnalysis analysis, AnalysisReportClient client)
        {
            Stage = AnalysisStage.UploadingReport;
            LogInformation("Uploading Analyser Report");
            // Copies the analysis results onto the document returned by CreateReport, keeping its
            // Id.
            report.Status = (int)analysis.Status;
            report.Environment = analysis.Environment;
            report.Companies = analysis.Companies;
            report.Custom = analysis.Custom;
            report.Licenses = analysis.Licenses;
            report.Other = analysis.Other;
            report.AnalysisDate = analysis.AnalysisDate.Value;
            report.ERPAnalyserBuildDate = analysis.ERPAnalyserBuildDate;
            report.ERPAnalyserType = analysis.ERPAnalyserType;
            report.ERPAnalyserVersion = analysis.ERPAnalyserVersion;
            // The JSON is written to the backup directory and uploaded. A failure in either step
            // is only logged as a warning, and UpdateReport still runs.
            try
            {
                var reportFilePath = Path.Combine(Settings.Current.BackupDataDirectory, "Report.json");
                File.WriteAllText(reportFilePath, report.ToStringIndented());
                client.UploadFile(reportFilePath, "AnalyserReport", report.Id);
            }
            catch (Exception ex)
            {
                this.Log(new LogEntry(LoggingEventType.Warning, $"Error during report upload: {ex.Message}", ex));
            }
            client.UpdateReport(report);
            LogInformation($"Finished Uploading Analyser Report Version {report.Version}");
        }

        /// <summary>
        /// The message goes to both logs as information, and the full exception with its stack
        /// trace goes only to the verbose log, as an error. The run is then marked as ended.
        /// </summary>
        private void ReportFailure(Exception exception)
        {
            LogInformation($"Failed: {exception.Message}");
            LogException(exception);
            Stage = AnalysisStage.Failed;
            RaisePropertyChanged(nameof(Finished));
        }

        private void ReportSuccess()
        {
            Stage = AnalysisStage.Succeeded;
            RaisePropertyChanged(nameof(Finished));
        }

        private void LogInformation(string message)
        {
            this.Log(new LogEntry(LoggingEventType.Information, message, null));
        }

        private void LogException(Exception exception, string prefix = "")
        {
            var message = $"{prefix}{exception.Message}\r\n{exception.StackTrace}";
            this.Log(new LogEntry(LoggingEventType.Error, message, exception));
        }

        /// <summary>
        /// This is also the ILogger given to the loaders, so it may be called from any thread. The
        /// file writer gets the entry immediately, while telemetry and the bound collections are
        /// updated later through BeginInvoke on the UI dispatcher, which owns the bound views.
        /// </summary>
        public void Log(LogEntry entry)
        {
            Settings.Current.LogFileWriter.Add(entry);

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (entry.Exception != null)
                {
                    TelemetryService.TrackHandledException(entry.Exception);
                }
              
                // Only Information entries reach the summary log, while every entry reaches the
                // verbose log with its severity. Raising the collection's name is what makes the
                // window scroll.
                if (entry.Severity == LoggingEventType.Information)
                {
                    SummaryLog.Add($"[{entry.TimeStamp:yyyy-MM-dd HH:mm:ss}] {entry.Message}");
                    RaisePropertyChanged(nameof(SummaryLog));
                }

                VerboseLog.Add($"[{entry.TimeStamp:yyyy-MM-dd HH:mm:ss}] [{entry.Severity}] {entry.Message}");
                RaisePropertyChanged(nameof(VerboseLog));
            }));
        }
    }
}
