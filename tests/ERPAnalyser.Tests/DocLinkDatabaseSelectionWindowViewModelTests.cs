/*
 * Drives the DocLink database selection view model as its window would, then checks the connection
 * string that Continue writes into the environment. The helpers poll the view model's loading
 * flags, since the server name and the database list arrive while the test is running. A test must
 * wait for the database refresh to start and then settle before it sets the list and index itself.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.GUI;
using Xunit;

namespace Brironix.ERPAnalyser.Tests
{
    /// <summary>
    /// The view model as its window drives it. No SQL Server runs here, so the database list
    /// settles empty and the tests pick a database as the list's owner would.
    /// </summary>
    public class DocLinkDatabaseSelectionWindowViewModelTests
    {
        /// <summary>
        /// The default connection string names localhost as its data source, and the tests expect
        /// that value as ServerName.
        /// </summary>
        static SelectedEnvironment NewSelectedEnvironment() => new SelectedEnvironment(
            new BrironixEnvironment { EnvironmentName = "ERP10", SQLDefaultConnectionString = "Data Source=localhost;Initial Catalog=ERP10;Integrated Security=True" },
            "1001", true, true);

        static void WaitUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 10 ms and fails the test after 30 seconds rather than hanging.
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Waits until the server name is known and the database refresh it starts is under way.
        /// </summary>
        static DocLinkDatabaseSelectionWindowViewModel InitializedViewModel(SelectedEnvironment environment)
        {
            var viewModel = new DocLinkDatabaseSelectionWindowViewModel();
            viewModel.Initialize(environment);
            // Requiring the refresh to be under way stops ChooseDatabaseOnceSettled from treating
            // a refresh that has not started yet as settled.
            WaitUntil(() => !viewModel.LoadingServerName && viewModel.LoadingSqlServerDatabases);
            return viewModel;
        }

        static void ChooseDatabaseOnceSettled(DocLinkDatabaseSelectionWindowViewModel viewModel)
        {
            WaitUntil(() => !viewModel.LoadingSqlServerDatabases);
            viewModel.SqlServerDatabases = new[] { "DocLink2" };
            viewModel.SelectedSqlServerDatabaseIndex = 0;
        }

        [Fact]
        public void SqlServerLoginGivesTheEscapedConnectionString()
        {
            var environment = NewSelectedEnvironment();
            var viewModel = InitializedViewModel(environment);
            Assert.Equal("localhost", viewModel.ServerName);

            // Index 1 selects SQL Server login, so the user ID and password go into the connection
            // string.
            viewModel.SelectedAuthenticationTypeIndex = 1;
            viewModel.SqlServerUserId = "analyser";
            viewModel.SqlServerPassword = "O'Neil;1";
            ChooseDatabaseOnceSettled(viewModel);
            Assert.True(viewModel.CanContinue);
            viewModel.Continue.Execute(null);

            // Each value is single-quoted and the quote inside the password is doubled, so
            // "O'Neil;1" becomes 'O''Neil;1' and its semicolon stays part of the value.
            Assert.Equal("Data Source='localhost';Initial Catalog='DocLink2';UID='analyser';PWD='O''Neil;1';", environment.DocLinkConnectionString);
        }

        [Fact]
        public void WindowsAuthenticationUsesTheDomainAccountAndNeedsADatabase()
        {
            var environment = NewSelectedEnvironment();
            var viewModel = InitializedViewModel(environment);
            // Windows authentication is the initial choice, so the user ID shows the domain
            // account and Continue stays disabled until a database is chosen.
            Assert.Equal(DomainAccount.Value, viewModel.SqlServerUserId);
            Assert.False(viewModel.CanContinue);

            ChooseDatabaseOnceSettled(viewModel);
            viewModel.Continue.Execute(null);

            // Integrated Security takes the place of UID and PWD.
            Assert.Equal("Data Source='localhost';Initial Catalog='DocLink2';Integrated Security=True;", environment.DocLinkConnectionString);
        }
    }
}
