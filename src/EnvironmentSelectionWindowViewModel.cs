/*
 * Drives the first window, where the user picks a site and an environment. The constructor starts
 * two independent background loads. One loads sites: a fixed list from the ID token, or, for
 * Brironix employees, a typed site ID checked online through SiteNameRetriever. The other loads
 * environments from BrironixEnvironments.All. Defaults come from four dictionaries kept through
 * AppData and keyed by the user's email address; the production and DocLink flags saved last time
 * override what the environment name suggests. Continue writes the current choices back into those
 * dictionaries and raises ShouldContinue with a SelectedEnvironment built from them.
 */
using Brironix.CloudFactory.Shared.GUI;
using Brironix.CloudFactory.ClientAPI;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Detection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;

namespace Brironix.ERPAnalyser.GUI
{
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public class EnvironmentSelectionWindowViewModel : ViewModelBase
    {
        #region Specifying the site

        /// <summary>
        /// This initializer runs before the constructor body, even in design mode.
        /// UserData.Initialize must therefore have run first, because EmailAddress reads IdToken.
        /// </summary>
        SiteNameRetriever SiteNameRetriever { get; } = new SiteNameRetriever(UserData.EmailAddress, UserData.Password.WithContents);

        public EnvironmentSelectionWindowViewModel()
        {
            // In the designer, telemetry and both loads are skipped.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                return;

            TelemetryService.TrackGuiStartup();

            // Employees type a site ID, which is then validated; everyone else chooses from the
            // sites in their token. On error, LoadingSiteIDs is still cleared so the loading state
            // ends.
            BackgroundDispatcher.RunInBackground(() =>
            {
                try
                {
                    if (!UserData.UserIsBrironixEmployee)
                    {
                        LoadSiteIDs();
                        SelectDefaultSiteID();
                    }
                    else
                    {
                        LoadEnteredSiteID();
                        ShowSiteEntry = true;
                    }
                }
                catch (Exception e)
                {
                    ExceptionDisplayer.Display(e, "Error Loading Sites");

                    LoadingSiteIDs = false;
                }
            });

            // The order here matters. SelectDefaultEnvironment needs the list loaded. Setting the
            // index derives EnvironmentIsProduction from the name, so LoadProductionStatus must
            // run after it for the saved flag to win.
            BackgroundDispatcher.RunInBackground(() =>
            {
                try
                {
                    LoadEnvironments();

                    SelectDefaultEnvironment();
                    LoadProductionStatus();
                    LoadHasDocLinkStatus();
                }
                catch (Exception e)
                {
                    ExceptionDisplayer.Display(e, "Error Loading Environments");

                    LoadingEnvironments = false;
                }
            });
        }

        #region ShowSiteEntry

        /// <summary>
        /// Filled by the background lookup. Its setter raises no notification itself; the name
        /// appears through FinishSiteValidityCheck's full refresh.
        /// </summary>
        public string EnteredSiteName { get; set; } = "";

        bool _showSiteEntry = false;

        public bool ShowSiteEntry
        {
            get
            {
                return _showSiteEntry;
            }
            private set
            {
                _showSiteEntry = value;
                // ShowSiteSelection depends on this flag, so both are raised together.
                RaisePropertyChanged("ShowSiteEntry", "ShowSiteSelection");
            }
        }

        #endregion

        #region EnteredSiteID

        string _enteredSiteID = "";

        public string EnteredSiteID
        {
            get
            {
                return _enteredSiteID;
            }
            // Each edit marks the ID invalid at once and starts a new check.
            set
            {
                _enteredSiteID = value;
                EnteredSiteIsValid = false;
                CheckSiteValidity();
            }
        }

        #endregion

        #region ShowEnteredSiteName

        /// <summary>
        /// This flag and the one below are plain properties with no notification; their callers
        /// raise all properties themselves.
        /// </summary>
        bool CheckingSiteValidity { get; set; }

        bool EnteredSiteIsValid { get; set; }

        void CheckSiteValidity()
        {
            CheckingSiteValidity = true;
            RaisePropertyChangedForAllProperties();

            // The ID is captured so the lookup and FinishSiteValidityCheck can tell whether the
            // user has typed something else in the meantime.
            var capturedEnteredSiteId = EnteredSiteID;

            // An empty ID is invalid without any lookup and is finished synchronously.
            if (capturedEnteredSiteId == "")
            {
                FinishSiteValidityCheck(capturedEnteredSiteId, false);
                return;
            }

            BackgroundDispatcher.RunInBackground(() =>
            {
                try
                {
                    var siteName = SiteNameRetriever.SiteNameFor(capturedEnteredSiteId);
                    // A stale lookup leaves the name of the ID now entered alone.
                    if (EnteredSiteID == capturedEnteredSiteId)
                        EnteredSiteName = siteName;

                    FinishSiteValidityCheck(capturedEnteredSiteId, true);
                }
                catch (Exception e)
                {
                    // The ID is marked invalid before deciding whether to rethrow, so a current
                    // check stops loading either way.
                    FinishSiteValidityCheck(capturedEnteredSiteId, false);

                    // Only a request failure whose message has a space-separated 404 token, as in
                    // "Response status code does not indicate success: 404 (Not Found).", counts
                    // as an unknown site and is merely tracked. All other errors are rethrown.
                    if (e is HttpRequestException && e.Message.Split(' ').Contains("404"))
                        TelemetryService.TrackHandledException(e);
                    else
                        throw;
                }
            });
        }

        /// <summary>
        /// Ignored unless the ID is unchanged. For example, if the user types 12 then 123, a late
        /// result for 12 is dropped and CheckingSiteValidity stays true until 123 finishes.
        /// </summary>
        void FinishSiteValidityCheck(string enteredSiteId, bool succeeded)
        {
            if (EnteredSiteID == enteredSiteId)
            {
                EnteredSiteIsValid = succeeded;
                CheckingSiteValidity = false;
                RaisePropertyChangedForAllProperties();
            }
        }

        /// <summary>
        /// Only counts while the entry box is shown, so the list mode never shows this spinner.
        /// </summary>
        public bool LoadingSiteValidity => ShowSiteEntry && CheckingSiteValidity;

        public bool ShowEnteredSiteName => !LoadingSiteValidity && EnteredSiteIsValid;

        public bool ShowEnteredSiteError => !LoadingSiteValidity && !EnteredSiteIsValid;

        /// <summary>
        /// An empty ID gets its own message; any other invalid ID is reported as unknown.
        /// </summary>
        public string EnteredSiteError => EnteredSiteID == "" ? "Error: no site specified." : "Error: unknown site. It may need to be provisioned.";

        #endregion

        #region ShowSiteSelection

        /// <summary>
        /// Starts true so the site list stays hidden until loading finishes or fails.
        /// </summary>
        bool _loadingSiteIDs = true;

        public bool LoadingSiteIDs
        {
            get
            {
                return _loadingSiteIDs;
            }
            private set
            {
                _loadingSiteIDs = value;

                RaisePropertyChanged("LoadingSiteIDs", "ShowSiteSelection");
            }
        }

        /// <summary>
        /// Hidden while loading and whenever the typed-entry mode is used instead.
        /// </summary>
        public bool ShowSiteSelection => !LoadingSiteIDs && !ShowSiteEntry;

        #endregion

        #region CanSelectSiteID

        /// <summary>
        /// False only for exactly one site, which is auto-selected; zero or several sites leave the
        /// choice open.
        /// </summary>
        public bool CanSelectSiteID => SiteIDs.Count() != 1;

        #endregion

        #region SiteIDs

        IList<string> _siteIDs = new string[0];

        public IList<string> SiteIDs
        {
            get
            {
                return _siteIDs;
            }
            private set
            {
                _siteIDs = value;
                // CanSelectSiteID depends on the count, so it is raised together with the list.
                RaisePropertyChanged("SiteIDs", "CanSelectSiteID");
            }
        }

        #endregion

        #region SelectedSiteIDIndex

        int _selectedSiteIDIndex = -1;

        public int SelectedSiteIDIndex
        {
            get
            {
                return _selectedSiteIDIndex;
            }
            set
            {
                _selectedSiteIDIndex = value;
                RaisePropertyChanged("SelectedSiteIDIndex", "CanContinue");
            }
        }

        /// <summary>
        /// In list mode, an index of -1 makes SiteIDs[-1] throw, so a site must be selected first.
        /// </summary>
        string SiteID => ShowSiteEntry ? EnteredSiteID : SiteIDs[SelectedSiteIDIndex];

        void LoadSiteIDs()
        {
            // The list is set before the loading flag clears, so the selection appears already
            // filled.
            SiteIDs = UserData.IdToken.SiteIDs;
            LoadingSiteIDs = false;
        }

        /// <summary>
        /// A single site is chosen automatically. Otherwise the site saved for this email is looked
        /// up; IndexOf gives -1 if it is no longer in the list, leaving nothing selected.
        /// </summary>
        void SelectDefaultSiteID()
        {
            if (SiteIDs.Count() == 1)
            {
                SelectedSiteIDIndex = 0;
                return;
            }

            if (LastSelectedSiteIDs.ContainsKey(UserData.EmailAddress))
                SelectedSiteIDIndex = SiteIDs.IndexOf(LastSelectedSiteIDs[UserData.EmailAddress]);
        }

        void LoadEnteredSiteID()
        {
            if (LastSelectedSiteIDs.ContainsKey(UserData.EmailAddress))
                EnteredSiteID = LastSelectedSiteIDs[UserData.EmailAddress];
            LoadingSiteIDs = false;
        }

        /// <summary>
        /// Static, so it loads once when the type is first used and is shared by every instance;
        /// Continue changes and stores this same dictionary.
        /// </summary>
        static Dictionary<string, string> LastSelectedSiteIDs { get; } = AppData.Load<Dictionary<string, string>>(nameof(LastSelectedSiteIDs));

        #endregion

        #endregion


        #region Specifying the environment

        #region CanSpecifyProductionStatus

        /// <summary>
        /// Production status can only be set once an environment is selected.
        /// </summary>
        public bool CanSpecifyProductionStatus => SelectedEnvironmentIndex > -1;

        #endregion

        #region EnvironmentIsProduction

        bool _environmentIsProduction = false;

        public bool EnvironmentIsProduction
        {
            get
            {
                return _environmentIsProduction;
            }
            // Raises only its own name, since nothing else here depends on it.
            set
            {
                _environmentIsProduction = value;

                RaisePropertyChanged("EnvironmentIsProduction");
            }
        }

        #endregion

        #region CanSpecifyDocLinkUsage

        public bool CanSpecifyDocLinkUsage => SelectedEnvironmentIndex > -1;

        #endregion

        #region EnvironmentHasDocLink

        bool _environmentHasDocLink;

        public bool EnvironmentHasDocLink
        {
            get
            {
                return _environmentHasDocLink;
            }
            set
            {
                _environmentHasDocLink = value;

                // Everything is refreshed because ContinueButtonText and other bindings depend on
                // this flag.
                RaisePropertyChangedForAllProperties();
            }
        }

        #endregion

        #region ContinueButtonText

        /// <summary>
        /// With DocLink a further window follows, hence Next instead of Go.
        /// </summary>
        public string ContinueButtonText => EnvironmentHasDocLink ? "Next" : "Go";

        #endregion

        #region LoadingEnvironments

        bool _loadingEnvironments = true;

        public bool LoadingEnvironments
        {
            get
            {
                return _loadingEnvironments;
            }
            private set
            {
                _loadingEnvironments = value;

                RaisePropertyChanged("LoadingEnvironments");
            }
        }

        #endregion

        #region Environments

        IList<string> _environments = new string[0];

        public IList<string> Environments
        {
            get
            {
                return _environments;
            }
            private set
            {
                _environments = value;

                RaisePropertyChanged("Environments");
            }
        }

        #endregion

        #region SelectedEnvironmentIndex

        int _selectedEnvironmentIndex = -1;

        public int SelectedEnvironmentIndex
        {
            get
            {
                return _selectedEnvironmentIndex;
            }
            // Each selection recomputes EnvironmentIsProduction from the production name list,
            // replacing any value set by hand before. Index -1 leaves it alone.
            set
            {
                _selectedEnvironmentIndex = value;

                if (SelectedEnvironmentIndex > -1)
                {
                    var selectedEnvironment = Environments[_selectedEnvironmentIndex];

                    EnvironmentIsProduction = ProductionEnvironmentNames.List.Contains(selectedEnvironment);

                    RaisePropertyChanged("EnvironmentIsProduction");
                }

                // These properties all depend on whether an index is selected.
                RaisePropertyChanged("SelectedEnvironmentIndex", "CanSpecifyProductionStatus", "CanSpecifyDocLinkUsage", "CanContinue");
            }
        }

        /// <summary>
        /// Relies on Environments keeping the same order as BrironixEnvironments.All.
        /// </summary>
        BrironixEnvironment EnvironmentObject => BrironixEnvironments.All[SelectedEnvironmentIndex];

        string Environment => Environments[SelectedEnvironmentIndex];

        void LoadEnvironments()
        {
            // Names are taken in the same order as BrironixEnvironments.All, and the loading flag
            // clears only after the list is set.
            Environments = BrironixEnvironments.All.Select(environment => environment.EnvironmentName).ToList();
            LoadingEnvironments = false;
        }

        /// <summary>
        /// The order is: a single environment, then the saved name for this email, then the first
        /// production environment. For example, with Test and Prod, where Prod is a production name
        /// and nothing is saved, the index becomes 1. A saved name that no longer exists gives -1
        /// and returns without trying the production fallback.
        /// </summary>
        void SelectDefaultEnvironment()
        {
            if (Environments.Count() == 1)
            {
                SelectedEnvironmentIndex = 0;
                return;
            }

            if (LastSelectedEnvironments.ContainsKey(UserData.EmailAddress))
            {
                SelectedEnvironmentIndex = Environments.IndexOf(LastSelectedEnvironments[UserData.EmailAddress]);
                return;
            }

            if (Environments.Any(ProductionEnvironmentNames.List.Contains))
                SelectedEnvironmentIndex = Environments.IndexOf(Environments.First(ProductionEnvironmentNames.List.Contains));
        }

        static Dictionary<string, string> LastSelectedEnvironments { get; } = AppData.Load<Dictionary<string, string>>(nameof(LastSelectedEnvironments));

        #endregion

        /// <summary>
        /// Overrides the value derived from the environment name in SelectDefaultEnvironment.
        /// </summary>
        void LoadProductionStatus()
        {
            if (LastSelectedProductionStatuses.ContainsKey(UserData.EmailAddress))
                EnvironmentIsProduction = LastSelectedProductionStatuses[UserData.EmailAddress];
        }

        static Dictionary<string, bool> LastSelectedProductionStatuses { get; } = AppData.Load<Dictionary<string, bool>>(nameof(LastSelectedProductionStatuses));


        /// <summary>
        /// With no saved value the flag keeps its default of false.
        /// </summary>
        void LoadHasDocLinkStatus()
        {
            if (LastSelectedHasDocLinkStatuses.ContainsKey(UserData.EmailAddress))
                EnvironmentHasDocLink = LastSelectedHasDocLinkStatuses[UserData.EmailAddress];
        }

        static Dictionary<string, bool> LastSelectedHasDocLinkStatuses { get; } = AppData.Load<Dictionary<string, bool>>(nameof(LastSelectedHasDocLinkStatuses));

        #endregion


        /// <summary>
        /// Either a listed site or a validated typed site is enough; in typed mode
        /// SelectedSiteIDIndex stays -1. An environment must also be selected.
        /// </summary>
        public bool CanContinue => (SelectedSiteIDIndex > -1 || EnteredSiteIsValid) && SelectedEnvironmentIndex > -1;

        /// <summary>
        /// Each dictionary is updated for this email and stored immediately, before ShouldContinue
        /// hands the choice on.
        /// </summary>
        public ICommand Continue => new ActionBasedCommand(() =>
        {
            LastSelectedSiteIDs[UserData.EmailAddress] = SiteID;
            AppData.Store(nameof(LastSelectedSiteIDs), LastSelectedSiteIDs);

            LastSelectedEnvironments[UserData.EmailAddress] = Environment;
            AppData.Store(nameof(LastSelectedEnvironments), LastSelectedEnvironments);

            LastSelectedProductionStatuses[UserData.EmailAddress] = EnvironmentIsProduction;
            AppData.Store(nameof(LastSelectedProductionStatuses), LastSelectedProductionStatuses);

            LastSelectedHasDocLinkStatuses[UserData.EmailAddress] = EnvironmentHasDocLink;
            AppData.Store(nameof(LastSelectedHasDocLinkStatuses), LastSelectedHasDocLinkStatuses);

            ShouldContinue(new SelectedEnvironment(EnvironmentObject, SiteID, EnvironmentIsProduction, EnvironmentHasDocLink));
        });

        /// <summary>
        /// The empty default handler lets Continue raise the event even with no subscriber.
        /// </summary>
        public event Action<SelectedEnvironment> ShouldContinue = e => { };
    }
}
