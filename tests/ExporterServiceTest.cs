/*
 * Runs the exporter service end to end through a Ninject kernel and checks what it writes to an
 * XML-RPC module server's two phonebooks and to the event log. The kernel and its event source are
 * built once, on the first test's construction, and kept in a static field. Each test saves a
 * configuration that points at its own server and then drives exports through the application or
 * command service. Event log entries are counted on construction, so each test reads only the
 * messages written after that point.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DatevContactExporter.Commons;
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Api.Model;
using DatevContactExporterService;
using DatevContactExporterService.Api;
using Ninject;
using StarfaceXmlRpc;
using Xunit;

namespace Datev.Tests
{
    /// <summary>
    /// The exporter service's jobs through the kernel as Program builds it, against the data-service
    /// and XML-RPC stand-ins.
    /// </summary>
    public class ExporterServiceTest : IDisposable
    {
        private const string LOGIN = "exporter";
        private const string PASSWORD = "s3cret";

        /// <summary>
        /// The event log is kept in files under this temp folder rather than the system log.
        /// </summary>
        private static readonly string eventLogFolder = Path.Combine(Path.GetTempPath(), "exporter-test-eventlog");
        /// <summary>
        /// xUnit builds a new instance for each test, so the static field lets every test share one
        /// kernel.
        /// </summary>
        private static IKernel kernel;

        private readonly XmlRpcModuleServer server = new XmlRpcModuleServer(LOGIN, PASSWORD);
        private readonly EventLog eventLog;
        /// <summary>
        /// The log persists across tests, so this count marks where this test's messages begin.
        /// </summary>
        private readonly int firstEntry;

        public ExporterServiceTest()
        {
            // Runs before the kernel is built so that the data folder variable is already set.
            SddData.Install();
            if (kernel == null)
            {
                // Set before any EventLog is resolved from the kernel.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
                kernel = Ninjector.GetKernel();
                kernel.Load(new ExporterServiceModule());
                kernel.Get<System.ServiceProcess.ServiceBase>();
                // What --install does on Windows.
                if (!EventLog.SourceExists(DatevContactExporterService.DatevContactExporterService.SOURCE))
                    EventLog.CreateEventSource(DatevContactExporterService.DatevContactExporterService.SOURCE, DatevContactExporterService.DatevContactExporterService.LOG);
            }
            eventLog = kernel.Get<EventLog>();
            firstEntry = eventLog.Entries.Count;
            // The configuration service writes into this folder, so it must exist before
            // SaveConfiguration runs.
            Directory.CreateDirectory(Configuration.ConfigFolder);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// The password is encrypted with the kernel's own encryption service, so a wrong plain
        /// password still produces a valid configuration that fails only at login.
        /// </summary>
        private void SaveConfiguration(string password, bool institutions = true)
        {
            kernel.Get<IConfigFileService>().SaveConfiguration(new Configuration
            {
                StarfaceHost = server.Host,
                StarfaceLogin = LOGIN,
                StarfacePassword = kernel.Get<IEncryptionService>().Encrypt(password),
                SyncAddressees = true,
                SyncInstitutions = institutions
            });
        }

        private string[] NewEntries()
        {
            return eventLog.Entries.Cast<EventLogEntry>().Skip(firstEntry).Select(e => e.Message).ToArray();
        }

        [Fact]
        public void StartExportsBothPhonebooks()
        {
            SaveConfiguration(PASSWORD);
            // Seeds the server so that the export yields one insert, one update (the renamed
            // number) and one delete (the number absent from the data) for addressees, and one
            // validation of the existing institution number plus one insert.
            server.Addressees["00491111111"] = "Stale";
            server.Addressees["004989123456"] = "Old name";
            server.Institutions["0049401111111"] = "Finanzamt Hamburg";
            var application = kernel.Get<IApplicationService>();

            Assert.Equal("DatevContactExporterService", kernel.Get<System.ServiceProcess.ServiceBase>().ServiceName);
            // The first export, which OnStart hands to a task of its own, is done when it returns.
            InlineTasks.Run(application.OnStart);
            application.OnStop();
            var entries = NewEntries();

            Assert.Contains("Export successful! Inserted 1, updated 1, deleted 1 and validated 0 phonenumbers of addressees.", entries);
            Assert.Contains("Export successful! Inserted 1, updated 0, deleted 0 and validated 1 phonenumbers of institutions.", entries);
            // Assert.Equal compares these sequences in order, so it depends on the key order of
            // the server's collections.
            Assert.Equal(new[] { "0049401111111", "004989123456" }, server.Addressees.Keys);
            Assert.Equal("Anna Muster", server.Addressees["004989123456"]);
            Assert.Equal("Bernd Beispiel", server.Addressees["0049401111111"]);
            Assert.Equal(new[] { "00492215550000", "0049401111111" }, server.Institutions.Keys);
        }

        [Fact]
        public void CommandsExportAndReloadConfigurationAndDisabledPhonebookIsEmptied()
        {
            SaveConfiguration(PASSWORD);
            var commands = kernel.Get<ICommandService>();
            // Commands are executed by raw number as well as by named member.
            commands.Execute((ServiceMethod)128);

            commands.Execute((ServiceMethod)129);

            Assert.Equal(2, server.Addressees.Count);
            Assert.Equal(2, server.Institutions.Count);

            SaveConfiguration(PASSWORD, institutions: false);
            // The saved file takes effect only after this reload, so the export that follows sees
            // institutions disabled.
            commands.Execute(ServiceMethod.RELOAD_CONFIGURATION);
            commands.Execute(ServiceMethod.EXPORT_DATA);

            Assert.Equal(2, server.Addressees.Count);
            Assert.Empty(server.Institutions);
            var entries = NewEntries();
            // Counts only this test's entries, read after firstEntry.
            Assert.Equal(2, entries.Count(e => e == "Reloaded configuration"));
            Assert.Contains("Deleted all 2 phonenumbers of institutions.", entries);
        }

        [Fact]
        public void WrongCredentialsGiveAccessDeniedAndExportNothing()
        {
            SaveConfiguration("wrong");
            var commands = kernel.Get<ICommandService>();
            // Without this reload the service would keep the previous test's working credentials.
            commands.Execute(ServiceMethod.RELOAD_CONFIGURATION);

            commands.Execute(ServiceMethod.EXPORT_DATA);

            // This is the last entry in the whole log, so it must be the one written by the failed
            // export.
            var warning = eventLog.Entries.Cast<EventLogEntry>().Last();
            Assert.Equal(EventLogEntryType.Warning, warning.EntryType);
            Assert.Equal("Access denied. Please check your credentials.", warning.Message);
            Assert.Empty(server.Addressees);
            Assert.Empty(server.Institutions);
        }
    }
}
