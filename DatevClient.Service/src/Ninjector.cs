/*
 * Builds the application's single Ninject kernel lazily and hands the same instance to every
 * caller.
 */
using DatevClient.Starface;
using System;
using Ninject;

namespace DatevClient.Service
{
    public class Ninjector
    {
        private static readonly Object lockObj = new Object();
        private static IKernel kernel;

        /// Create the app's single Ninject kernel.
        public static IKernel GetKernel()
        {
            // The lock makes concurrent first calls create and load only one kernel; the field is
            // set before LoadModules because LoadModules reads it.
            lock (lockObj)
            {
                if (kernel == null)
                {
                    // Register all own dependencies
                    kernel = new StandardKernel();
                    LoadModules();
                }
                return kernel;
            }
        }
        private static void LoadModules()
        {
            kernel.Load<StarfaceModule>();
            kernel.Load<ServiceModule>();
        }
    }
}
