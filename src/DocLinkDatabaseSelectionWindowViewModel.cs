/*
 * Lets the user pick the SQL Server database that holds DocLink data for an environment already
 * chosen, then hands back a connection string. Initialize stores the environment and, in the
 * background, fills ServerName from that environment's default connection string. Each change to
 * the server, authentication type, user id or password restarts RefreshSqlServerDatabases. That
 * method lists the databases reachable with the current credentials and preselects DocLink2 when
 * it is present. Continue writes the finished connection string into SelectedEnvironment and
 * raises ShouldContinue; ShouldGoBack and ClearSqlServerPassword are left for subscribers to
 * handle.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;

namespace Brironix.ERPAnalyser.GUI
{
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public class DocLinkDatabaseSelectionWindowViewModel : CloudFactory.Shared.GUI.ViewModelBase
    {
        SelectedEnvironment SelectedEnvironment { get; set; }

        /// <summary>
        /// Built on each read from the current fields; with Windows authentication the user id and
        /// password are left out. SqlServerDatabase is null until a database is selected, and
        /// Escaped cannot take null, so read this only once CanContinue is true.
        /// </summary>
        string ConnectionString
        {
            get
            {
                if (AuthenticationType == SqlServerAuthenticationType.Windows)
                {
                    return string.Format("Data Source={0};Initial Catalog={1};Integrated Security=True;", Escaped(ServerName), Escaped(SqlServerDatabase));
                }
                else
                {
                    return string.Format("Data Source={0};Initial Catalog={1};UID={2};PWD={3};", Escaped(ServerName), Escaped(SqlServerDatabase), Escaped(SqlServerUserId), Escaped(SqlServerPassword));
                }
            }
        }

        /// <summary>
        /// Same as ConnectionString but without Initial Catalog, so the database list can be
        /// fetched before any database is chosen.
        /// </summary>
        string ConnectionStringWithoutDatabase
        {
            get
            {
                if (AuthenticationType == SqlServerAuthenticationType.Windows)
                {
                    return string.Format("Data Source={0};Integrated Security=True;", Escaped(ServerName));
                }
                else
                {
                    return string.Format("Data Source={0};UID={1};PWD={2};", Escaped(ServerName), Escaped(SqlServerUserId), Escaped(SqlServerPassword));
                }
            }
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any quote inside, so a semicolon or quote
        /// in the value cannot end it early; for example a'b becomes 'a''b'. Replace is called on
        /// the value, so it must not be null.
        /// </summary>
        string Escaped(string value)
        {
            return string.Format("'{0}'", value.Replace("'", "''"));
        }

        /// <summary>
        /// Call this before the window is used: DefaultServerName reads SelectedEnvironment from a
        /// background task.
        /// </summary>
        public void Initialize(SelectedEnvironment environment)
        {
            SelectedEnvironment = environment;
            DefaultServerName();
        }

        /// <summary>
        /// ServerName stays null only until DefaultServerName assigns it; while this is true,
        /// database refreshes skip the server query.
        /// </summary>
        public bool LoadingServerName => ServerName == null;

        string _serverName;

        public string ServerName
        {
            get
            {
                return _serverName;
            }
            // Every assignment, even of the same value, starts a fresh database refresh before
            // notifying.
            set
            {
                _serverName = value;
                RefreshSqlServerDatabases();
                RaisePropertyChangedForAllProperties();
            }
        }

        /// <summary>
        /// Falls back to localhost if startup or parsing throws. The Startup calls run under
        /// StartupLock.Value, so they never overlap other code holding the same lock. The
        /// DataSource of the environment's default connection string becomes the server; for
        /// example "Data Source=db01;Initial Catalog=x" gives db01.
        /// </summary>
        void DefaultServerName()
        {
            CloudFactory.Shared.GUI.BackgroundDispatcher.RunInBackground(() =>
            {
                var serverName = "localhost";

                try
                {
                    lock (StartupLock.Value)
                    {
                        Startup.Startup.Initialise();
                        Startup.Startup.SelectEnvironment(SelectedEnvironment.Value, SelectedEnvironment.SiteID, SelectedEnvironment.IsProductionEnvironment, null);
                    }

                    serverName = new SqlConnectionStringBuilder(SelectedEnvironment.Value.SQLDefaultConnectionString).DataSource;
                }
                catch
                {
                    // Do nothing
                }

                // Assigned from the background task; this also triggers the first database refresh
                // that has a known server.
                ServerName = serverName;
            });
        }

        /// <summary>
        /// Maps the selected index through the table below: 0 is Windows and 1 is SQL Server. Any
        /// other index throws.
        /// </summary>
        SqlServerAuthenticationType AuthenticationType => AuthenticationTypes[SelectedAuthenticationTypeIndex];

        IList<SqlServerAuthenticationType> AuthenticationTypes => AuthenticationTypesAndNames.Select(tuple => tuple.Item1).ToList();

        /// <summary>
        /// Sole source of order for both the enum list and the names shown in the UI, so their
        /// index positions always line up.
        /// </summary>
        Tuple<SqlServerAuthenticationType, string>[] AuthenticationTypesAndNames { get; } = {
            Tuple.Create(SqlServerAuthenticationType.Windows, "Windows Authentication"),
            Tuple.Create(SqlServerAuthenticationType.SqlServer, "SQL Server Authentication")
        };

        public IList<string> AuthenticationTypeNames => AuthenticationTypesAndNames.Select(tuple => tuple.Item2).ToList();

        int _selectedAuthenticationTypeIndex;

        public int SelectedAuthenticationTypeIndex
        {
            get
            {
                return _selectedAuthenticationTypeIndex;
            }
            set
            {
                // Re-selecting the same type does nothing, which keeps any credentials already
                // entered.
                if (_selectedAuthenticationTypeIndex != value)
                {
                    _selectedAuthenticationTypeIndex = value;

                    // Writes the field directly, bypassing SqlServerUserId's setter, so only the
                    // one refresh below starts. Windows authentication shows the domain account;
                    // SQL Server authentication starts blank.
                    _sqlServerUserId = AuthenticationType == SqlServerAuthenticationType.Windows ? Core.DomainAccount.Value : "";
                    // Raised so any subscriber can clear a password input when the authentication
                    // type changes.
                    ClearSqlServerPassword();

                    RefreshSqlServerDatabases();
                    RaisePropertyChangedForAllProperties();
                }
            }
        }

        /// <summary>
        /// Windows authentication uses the current account, so credential entry is disabled for it.
        /// </summary>
        public bool CanEnterSqlServerCredentials => AuthenticationType == SqlServerAuthenticationType.SqlServer;

        string _sqlServerUserId = Core.DomainAccount.Value;

        public string UserIdLabelText
        {
            get
            {
                if (AuthenticationType == SqlServerAuthenticationType.SqlServer)
                {
                    return "Login:";
                }
                else
                {
                    return "User name:";
                }
            }
        }

        public string SqlServerUserId
        {
            get
            {
                return _sqlServerUserId;
            }
            set
            {
                _sqlServerUserId = value;
                RefreshSqlServerDatabases();
                RaisePropertyChangedForAllProperties();
            }
        }

        string _sqlServerPassword = "";

        public string SqlServerPassword
        {
            get
            {
                return _sqlServerPassword;
            }
            set
            {
                _sqlServerPassword = value;
                RefreshSqlServerDatabases();
                RaisePropertyChangedForAllProperties();
            }
        }

        /// <summary>
        /// ElementAtOrDefault gives null for index -1 or past the end, so an unselected list reads
        /// as null instead of throwing.
        /// </summary>
        string SqlServerDatabase => SqlServerDatabases.ElementAtOrDefault(SelectedSqlServerDatabaseIndex);

        int _sqlServerDatabaseRefreshAttempts;

        /// <summary>
        /// Volatile.Read ensures background closures see increments made on other threads.
        /// </summary>
        int SqlServerDatabaseRefreshAttempts => System.Threading.Volatile.Read(ref _sqlServerDatabaseRefreshAttempts);

        /// <summary>
        /// Every credential or server change starts a new refresh; a counter lets only the newest
        /// one publish results, so late replies from stale credentials are dropped. The counter is
        /// raised atomically, because the server name arrives from a background thread.
        /// </summary>
        void RefreshSqlServerDatabases()
        {
            // Increment returns the new value, which becomes this refresh's ticket. If attempts 4
            // and 5 both start, attempt 4's closure sees 5 > 4 and quits.
            var attemptNumber = System.Threading.Interlocked.Increment(ref _sqlServerDatabaseRefreshAttempts);
            Func<bool> anotherRefreshHasStarted = () => SqlServerDatabaseRefreshAttempts > attemptNumber;

            // Clears the list and selection at once on the calling thread, so databases found with
            // old credentials are not shown while loading.
            LoadingSqlServerDatabases = true;
            SelectedSqlServerDatabaseIndex = -1;
            SqlServerDatabases = new string[0];

            CloudFactory.Shared.GUI.BackgroundDispatcher.RunInBackground(() =>
            {
                if (anotherRefreshHasStarted())
                    return;

                // Avoid swamping the SQL server with many requests while user is not yet ready
                System.Threading.Thread.Sleep(1000);

                // Checked again after the pause: a change during that second means this attempt
                // would query with outdated credentials.
                if (anotherRefreshHasStarted())
                    return;

                IList<string> sqlServerDatabases = new string[0];
                var selectedSqlServerDatabaseIndex = -1;

                try
                {
                    // While the server name is still loading, the query is skipped and the list
                    // stays empty.
                    if (!LoadingServerName)
                    {
                        // Ordering by the bool descending puts DocLink2 (in any case) first, then
                        // the rest alphabetically. For example, Alpha, docLink2, Zed becomes
                        // docLink2, Alpha, Zed.
                        sqlServerDatabases = Core.Utils.UserDatabasesAccessibleWith(ConnectionStringWithoutDatabase)
                            .OrderByDescending(name => name.Equals("DocLink2", StringComparison.InvariantCultureIgnoreCase)).ThenBy(name => name).ToList();
                        // In the example above the index is 0. Without a DocLink2, FirstOrDefault
                        // gives null and IndexOf gives -1, so nothing is preselected.
                        selectedSqlServerDatabaseIndex = sqlServerDatabases.IndexOf(sqlServerDatabases.FirstOrDefault(name => name.Equals("DocLink2", StringComparison.InvariantCultureIgnoreCase)));
                    }
                }
                catch
                {
                    // Do nothing
                }

                // Last check before publishing. A superseded attempt returns with
                // LoadingSqlServerDatabases still true, leaving the newest attempt to clear it.
                if (anotherRefreshHasStarted())
                    return;

                // The list is set before the index, so the selection always refers to the new
                // list.
                SqlServerDatabases = sqlServerDatabases;
                SelectedSqlServerDatabaseIndex = selectedSqlServerDatabaseIndex;

                LoadingSqlServerDatabases = false;
            });
        }

        bool _loadingSqlServerDatabases = false;

        public bool LoadingSqlServerDatabases
        {
            get
            {
                return _loadingSqlServerDatabases;
            }
            set
            {
                _loadingSqlServerDatabases = value;
                RaisePropertyChangedForAllProperties();
            }
        }

        /// <summary>
        /// False while loading or after a failed query, since both leave the list empty.
        /// </summary>
        public bool CanSelectSqlServerDatabase => SqlServerDatabases.Count > 0;

        IList<string> _sqlServerDatabases = new string[0];

        public IList<string> SqlServerDatabases
        {
            get
            {
                return _sqlServerDatabases;
            }
            set
            {
                _sqlServerDatabases = value;
                RaisePropertyChangedForAllProperties();
            }
        }

        int _selectedSqlServerDatabaseIndex = -1;

        public int SelectedSqlServerDatabaseIndex
        {
            get
            {
                return _selectedSqlServerDatabaseIndex;
            }
            set
            {
                _selectedSqlServerDatabaseIndex = value;
                RaisePropertyChangedForAllProperties();
            }
        }

        /// <summary>
        /// A new command object is built on each read; executing it only raises ShouldGoBack.
        /// </summary>
        public ICommand GoBack => new CloudFactory.Shared.GUI.ActionBasedCommand(() => ShouldGoBack());

        /// <summary>
        /// SQL Server authentication also needs a non-empty login, but the password may be empty. A
        /// database must be selected in both modes.
        /// </summary>
        public bool CanContinue => (AuthenticationType == SqlServerAuthenticationType.Windows || (AuthenticationType == SqlServerAuthenticationType.SqlServer && !string.IsNullOrEmpty(SqlServerUserId))) && !string.IsNullOrEmpty(SqlServerDatabase);

        public ICommand Continue => new CloudFactory.Shared.GUI.ActionBasedCommand(() =>
        {
            // The connection string is stored before ShouldContinue is raised, so the handler
            // finds it already set.
            SelectedEnvironment.DocLinkConnectionString = ConnectionString;
            ShouldContinue();
        });

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event Action ClearSqlServerPassword = () => { };

        public event Action ShouldGoBack = () => { };

        public event Action ShouldContinue = () => { };
    }
}
