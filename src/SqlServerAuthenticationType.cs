/*
 * The two ways a SQL Server connection can authenticate its user.
 */
namespace Brironix.ERPAnalyser.GUI
{
    public enum SqlServerAuthenticationType
    {
        Windows,
        SqlServer
    }
}
