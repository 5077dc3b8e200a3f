using System.Windows;
using Brironix.CloudFactory.ClientAPI;

namespace Brironix.ERPAnalyser.GUI
{
    public partial class App : Application
    {
        /// <summary>
        /// The user is signed in before the first window opens, because its view model reads the
        /// user's data as soon as it is made.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var tokens = CloudFactorySignIn.SignIn(out var password);
            UserData.Initialize(tokens, password);

            new EnvironmentSelectionWindow().Show();
        }
    }
}
