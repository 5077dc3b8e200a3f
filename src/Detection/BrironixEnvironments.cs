using System;
using System.Collections.Generic;
using System.IO;
using Brironix.ERPAnalyser.Core;
using Newtonsoft.Json;

namespace Brironix.ERPAnalyser.Detection
{
    public static class BrironixEnvironments
    {
        /// <summary>
        /// Read once from Environments.json beside the program, in file order, which the
        /// environment window relies on to map its list index back to an environment.
        /// </summary>
        public static IList<BrironixEnvironment> All { get; } = JsonConvert.DeserializeObject<List<BrironixEnvironment>>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Environments.json")));
    }
}
