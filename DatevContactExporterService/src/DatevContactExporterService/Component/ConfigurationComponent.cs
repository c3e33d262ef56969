/*
 * Holds the current Configuration behind a reader-writer lock, so syncs that read it and reloads
 * from startup or commands swap the reference as a whole. LoadConfiguration replaces it with the
 * object IConfigFileService returns.
 */
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Api.Model;
using Ninject;
using System.Threading;

namespace DatevContactExporterService.Component {

	class ConfigurationComponent {

		private readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();

		[Inject]
		public IConfigFileService configFileService { private get; set; }

		private Configuration config;
		/// <summary>
		/// This is null until LoadConfiguration has run once.
		/// </summary>
		public Configuration Configuration {
			get {
				rwLock.EnterReadLock();
				try {
					return config;
				}
				finally {
					rwLock.ExitReadLock();
				}
			}
			private set {
				rwLock.EnterWriteLock();
				try {
					config = value;
				}
				finally {
					rwLock.ExitWriteLock();
				}
			}
		}

		public void LoadConfiguration() {
			Configuration = configFileService.LoadConfiguration();
		}


	}

}
