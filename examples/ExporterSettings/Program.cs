/*
 * Saves the exporter's configuration from the command-line arguments, then drives the settings
 * application through its lifecycle while printing each step. Every service comes from the shared
 * Ninject kernel after ServiceModule is loaded. The console handler is bound before any service is
 * resolved. The configuration folder is created first, then the file is saved with the password
 * encrypted by IEncryptionService and printed back. Startup, the reload request and Shutdown each
 * go through Run, so a step that throws is printed and the later steps still run.
 */
using System;
using System.IO;
using DatevContactExporter.Commons;
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Api.Model;
using DatevContactExporterGui.Service;
using DatevContactExporterGui.Service.Api;
using DatevContactExporterGui.Service.Api.EventHandler;
using Ninject;

namespace ExporterSettings
{
    /// <summary>
    /// What the exporter's settings program does with the two libraries: saves the configuration
    /// with an encrypted password, runs the application lifecycle and asks the service to reload.
    /// Usage: ExporterSettings.exe HOST LOGIN PASSWORD [addressees institutions: true|false]
    /// </summary>
    public static class Program
    {
        private class ConsoleEventHandler : IApplicationEventHandler
        {
            public void ApplicationStartup() { Console.WriteLine("Application startup"); }
            public void ApplicationRunning() { Console.WriteLine("Application running"); }
            public void ApplicationInit() { Console.WriteLine("Application init"); }
            public void ApplicationShutdown() { Console.WriteLine("Application shutdown"); }
        }

        public static void Main(string[] args)
        {
            var kernel = Ninjector.GetKernel();
            kernel.Load(new ServiceModule());
            // Bound as a singleton, so every resolution of IApplicationEventHandler gets this one
            // console handler.
            kernel.Bind<IApplicationEventHandler>().To<ConsoleEventHandler>().InSingletonScope();

            // CreateDirectory does nothing when the folder already exists, so repeated runs need
            // no check.
            Directory.CreateDirectory(Configuration.ConfigFolder);
            // Fewer than three arguments throw IndexOutOfRangeException here, outside Run, and end
            // the program. Each sync flag is true when its argument is missing. For example, four
            // arguments ending in "false" give SyncAddressees false and SyncInstitutions true. A
            // given flag that bool.Parse cannot read throws.
            kernel.Get<IConfigFileService>().SaveConfiguration(new Configuration
            {
                StarfaceHost = args[0],
                StarfaceLogin = args[1],
                StarfacePassword = kernel.Get<IEncryptionService>().Encrypt(args[2]),
                SyncAddressees = args.Length <= 3 || bool.Parse(args[3]),
                SyncInstitutions = args.Length <= 4 || bool.Parse(args[4])
            });
            Console.WriteLine($"Saved {Configuration.ConfigFile}:");
            // Reading the file back shows it as saved, with the password only in its encrypted
            // form.
            Console.WriteLine(File.ReadAllText(Configuration.ConfigFile));

            var application = kernel.Get<IApplicationService>();
            Run("Startup", application.Startup);
            Run("ReloadConfiguration", () => Console.WriteLine($"Reload sent: {kernel.Get<IServiceControlService>().ReloadConfiguration()}"));
            Run("Shutdown", application.Shutdown);
        }

        /// <summary>
        /// Catches any exception from the step and prints its type and message instead of letting
        /// it end Main, so the next step still runs.
        /// </summary>
        private static void Run(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine($"{name} failed: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}
