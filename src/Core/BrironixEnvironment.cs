/*
 * An environment from Environments.json, whose connection string's server and database get
 * reported.
 */
namespace Brironix.ERPAnalyser.Core
{
    public class BrironixEnvironment
    {
        public string EnvironmentName { get; set; }
        public string SQLDefaultConnectionString { get; set; }
    }
}
