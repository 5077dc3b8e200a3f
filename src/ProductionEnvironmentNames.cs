/*
 * Exposes four environment names as a fixed-size array typed as IList.
 */
using System.Collections.Generic;

namespace Brironix.ERPAnalyser.GUI
{
    static class ProductionEnvironmentNames
    {
        public static IList<string> List { get; } = new[]
        {
            "ERP10",
            "Brironix905",
            "MfgSys803",
            "MfgSys80"
        };
    }
}
