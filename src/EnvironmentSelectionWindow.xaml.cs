/*
 * When its view model raises ShouldContinue, this window opens either the DocLink database window
 * or the analysis window for the chosen environment, then closes itself.
 */
namespace Brironix.ERPAnalyser.GUI
{
    public partial class EnvironmentSelectionWindow
    {
        /// <summary>
        /// The cast fails unless DataContext is this view model type.
        /// </summary>
        EnvironmentSelectionWindowViewModel ViewModel => (EnvironmentSelectionWindowViewModel)DataContext;

        public EnvironmentSelectionWindow()
        {
            InitializeComponent();

            ViewModel.ShouldContinue += environment =>
            {
                if (environment.HasDocLink)
                    new DocLinkDatabaseSelectionWindow(environment).Show();
                else
                    new AnalysisWindow(environment).Show();
                Close();
            };
        }
    }
}
