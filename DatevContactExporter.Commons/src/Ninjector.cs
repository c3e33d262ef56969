/*
 * Lazily creates one process-wide Ninject kernel with the commons bindings loaded; the lock
 * ensures concurrent first calls build it only once.
 */
using Ninject;

namespace DatevContactExporter.Commons
{
    public class Ninjector
    {
        private static IKernel kernel;
        private static readonly object lockObj = new object();

        public static IKernel GetKernel()
        {
            lock (lockObj)
            {
                if (kernel == null)
                {
                    kernel = new StandardKernel();
                    // Runs while the lock is still held, so no caller gets the kernel before its
                    // modules are loaded.
                    LoadModules();
                }
                return kernel;
            }
        }

        private static void LoadModules()
        {
            kernel.Load(new CommonsModule());
        }
    }
}
