/*
 * Keeps the phone system's external line prefix and country code for other components, which read
 * them through two properties under a shared reader lock. The values come from an explicit fetch
 * over the UCI proxy, which needs a live connection at that moment, or from a pushed
 * configuration-change event. Both write paths replace the two values together under the writer
 * lock.
 */
using DatevClient.Starface.Api;
using de.starface.integration.uci.java.v30.messages.events;
using de.starface.integration.uci.java.v30.messages.requests;
using de.starface.integration.uci.java.v30.types;
using log4net;
using Ninject;
using System;
using System.Reflection;
using System.Threading;

namespace DatevClient.Service.Component
{
    /// <summary>
    /// Caches the external line prefix and country code, guarded by a reader/writer lock.
    /// </summary>
    internal class UciLineConfigComponent : UciSystemEvents
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lock waits are limited to 100 ms; a timeout throws from ReaderWriterLock instead of
        /// blocking.
        /// </summary>
        private const int LOCK_TIMEOUT = 100;
        private readonly ReaderWriterLock rwl = new ReaderWriterLock();
        /// <summary>
        /// Starts empty, so until a fetch or change event arrives, PlaceCall dials numbers without
        /// a prefix.
        /// </summary>
        private string linePrefix = "";
        private string countryCode = "";

        [Inject]
        public IStarfaceRemote starfaceRemote { private get; set; }

        public string LinePrefix
        {
            get {
                rwl.AcquireReaderLock(LOCK_TIMEOUT);
                // The release sits in finally, so the lock is freed even though the return leaves
                // the try block.
                try {
                    return linePrefix;
                }
                finally {
                    rwl.ReleaseReaderLock();
                }
            }
        }

        public string CountryCode
        {
            get {
                rwl.AcquireReaderLock(LOCK_TIMEOUT);
                try {
                    return countryCode;
                }
                finally {
                    rwl.ReleaseReaderLock();
                }
            }
        }

        public void FetchGlobalLineConfig()
        {
            // The remote call runs outside the writer lock, so readers are not blocked while it is
            // in progress.
            GlobalLineConfiguration globalLineConfiguration = ((UciSystemRequests)starfaceRemote
                .GetUciProxy()
                .getRequests(typeof(UciSystemRequests)))
                .getGlobalLineConfiguration();
            // Both fields are set under one writer lock, so a reader never pairs a prefix from one
            // configuration with a country code from another.
            rwl.AcquireWriterLock(LOCK_TIMEOUT);
            try
            {
                linePrefix = globalLineConfiguration.getExternalPrefix();
                countryCode = globalLineConfiguration.getCountryCode();
            }
            finally
            {
                rwl.ReleaseWriterLock();
            }

            // The log reads the fetched object rather than the fields, so it shows what was
            // fetched even if a change event has overwritten them since.
            log.Debug(String.Format("Fetched line configuration. External line prefix is '{0}', country code is '{1}'.",
                globalLineConfiguration.getExternalPrefix(),
                globalLineConfiguration.getCountryCode()
            ));
        }

        /// <summary>
        /// Pushed changes replace both values just as a fetch does; whichever write comes last
        /// wins.
        /// </summary>
        public void receiveGlobalLineConfigChange(GlobalLineConfiguration glc)
        {
            rwl.AcquireWriterLock(LOCK_TIMEOUT);
            try
            {
                linePrefix = glc.getExternalPrefix();
                countryCode = glc.getCountryCode();
            }
            finally
            {
                rwl.ReleaseWriterLock();
            }

            log.Debug(String.Format("Received new line configuration. External line prefix is '{0}', country code is '{1}'.", glc.getExternalPrefix(), glc.getCountryCode()));
        }
    }
}
