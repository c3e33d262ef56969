/*
 * Sets the environment variable that the data proxy reads to find test data shipped beside the
 * test assembly.
 */
using System;
using System.IO;
using Datev.Sdd.Data.ClientPlugIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Datev.Tests
{
    /// <summary>Points the data-service stand-in at the test data under data/sdd.</summary>
    public static class SddData
    {
        /// <summary>
        /// Resolved from the assembly location, so data/sdd must be copied to the build output.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(SddData).Assembly.Location), "data", "sdd");

        public static void Install()
        {
            Environment.SetEnvironmentVariable(Proxy.DATA_FOLDER_VARIABLE, Folder);
        }
    }
}
