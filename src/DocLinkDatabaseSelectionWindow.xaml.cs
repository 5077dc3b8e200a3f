/*
 * Code-behind that copies the password box's text into the view model, since PasswordBox.Password
 * is not bindable, and lets the view model clear it. Going back opens the environment selection
 * window, and continuing opens the analysis window for the same environment; either way this
 * window then closes. Initialize runs last, after every handler is attached.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brironix.ERPAnalyser.GUI
{
    public partial class DocLinkDatabaseSelectionWindow : Window
    {
        private DocLinkDatabaseSelectionWindowViewModel ViewModel => (DocLinkDatabaseSelectionWindowViewModel)this.DataContext;

        public DocLinkDatabaseSelectionWindow(SelectedEnvironment environment)
        {
            InitializeComponent();

            SqlServerPasswordBox.PasswordChanged += (s, e) => { ViewModel.SqlServerPassword = SqlServerPasswordBox.Password; };

            ViewModel.ClearSqlServerPassword += () => { SqlServerPasswordBox.Clear(); };

            ViewModel.ShouldGoBack += () => 
            {
                new EnvironmentSelectionWindow().Show();
                this.Close();
            };

            ViewModel.ShouldContinue += () => 
            {
                new AnalysisWindow(environment).Show();
                this.Close();
            };

            ViewModel.Initialize(environment);
        }
    }
}
