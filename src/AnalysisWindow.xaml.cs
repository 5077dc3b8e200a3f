/*
 * Code-behind for the analysis window. It hooks the view model's events to UI actions and then
 * starts the run. Log changes and log-type toggles scroll the matching list view to its last
 * entry. The about request shows the license text, and the close request clears the backup
 * directory before closing. All handlers are attached before Initialize and StartAnalysis, so the
 * run's earliest log entries are already handled.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Brironix.CloudFactory.Shared.GUI;
using Brironix.ERPAnalyser.Core;

namespace Brironix.ERPAnalyser.GUI
{
    public partial class AnalysisWindow : Window
    {
        /// <summary>
        /// The cast relies on InitializeComponent having set the DataContext to this view model
        /// type, so it can only be used after that call.
        /// </summary>
        private AnalysisWindowViewModel ViewModel => (AnalysisWindowViewModel)this.DataContext;

        public AnalysisWindow(SelectedEnvironment environment)
        {
            InitializeComponent();

            ViewModel.PropertyChanged += HandleLogUpdates;

            ViewModel.VisibleLogChanged += () =>
            {
                ScrollToBottom(VisibleLogListView());
            };

            ViewModel.AboutBoxRequested += () => MessageBox.Show(LicenseInfo.Value, "About", MessageBoxButton.OK, MessageBoxImage.Information);

            ViewModel.CloseRequested += () =>
            {
                try
                {
                    Settings.Current.CleanupBackupDirectory();
                }
                catch (Exception ex)
                {
                    ExceptionDisplayer.Display(ex, "Error While Cleaning Up");
                    // Returning here keeps the window open when cleanup throws, so the error is
                    // shown and Close can be tried again.
                    return;
                }
                this.Close();          
            };

            ViewModel.Initialize(environment);
            ViewModel.StartAnalysis();
        }

        /// <summary>
        /// Log notifications arrive on the UI thread, because the view model raises them inside its
        /// dispatcher callback.
        /// </summary>
        private void HandleLogUpdates(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AnalysisWindowViewModel.SummaryLog))
            {
                ScrollToBottom(SummaryLogListView);
            }
            else if (e.PropertyName == nameof(AnalysisWindowViewModel.VerboseLog))
            {
                ScrollToBottom(VerboseLogListView);
            }
        }

        private void ScrollToBottom(ListView listView)
        {
            listView.Items.MoveCurrentToLast();
            listView.ScrollIntoView(listView.Items.CurrentItem);
        }

        private ListView VisibleLogListView()
        {
            return ViewModel.ShowSummaryLog ? SummaryLogListView : VerboseLogListView;
        }
    }
}
