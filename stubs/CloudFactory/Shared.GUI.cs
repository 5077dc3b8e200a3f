// Stand-in for the maker's CloudFactory Shared.GUI library: the view-model base, commands,
// background work, error display and telemetry that the windows use. Written from its callers
// in this program; telemetry goes to System.Diagnostics.Trace instead of the service.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Brironix.CloudFactory.Shared.GUI
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// An empty property name tells bindings that every property has changed.
        /// </summary>
        protected void RaisePropertyChangedForAllProperties()
        {
            RaisePropertyChanged("");
        }
    }

    /// <summary>
    /// Always executable; the views enable and disable their buttons through bindings instead.
    /// </summary>
    public class ActionBasedCommand : ICommand
    {
        private readonly Action _action;

        public ActionBasedCommand(Action action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _action();
    }

    public static class BackgroundDispatcher
    {
        /// <summary>
        /// Runs the action on the thread pool; an exception that escapes it is shown to the user.
        /// </summary>
        public static void RunInBackground(Action action)
        {
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    ExceptionDisplayer.Display(exception, "Error");
                }
            });
        }
    }

    public static class ExceptionDisplayer
    {
        /// <summary>
        /// Safe to call from any thread: the message box is shown on the UI thread.
        /// </summary>
        public static void Display(Exception exception, string title)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }
    }

    public static class TelemetryService
    {
        public static void TrackGuiStartup()
        {
            Trace.TraceInformation("Telemetry: GUI started");
        }

        public static void TrackHandledException(Exception exception)
        {
            Trace.TraceWarning($"Telemetry: handled {exception.GetType().Name}: {exception.Message}");
        }
    }
}
