/*
 * Runs syncs on a schedule aligned to quarter hours of the clock. Each run waits until the next
 * boundary, syncs addressees every time and institutions only when it wakes in minute zero, then
 * schedules the next wait with the same cancellation token. Start creates a fresh token source and
 * Stop cancels it, so the pending delay and every later run of that chain are dropped. Start is
 * meant to follow Stop, since it replaces the token source without cancelling the old one.
 */
using Ninject;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DatevContactExporterService.Component {

    class TimerComponent {

        private const int INTERVAL_MINUTES = 15;

        private readonly Object lockObj = new Object();
        private Task task = null;
        private CancellationTokenSource cancellation = null;

        [Inject]
        public SyncComponent syncComponent { private get; set; }

        public void Start() {
            lock (lockObj) {
                cancellation = new CancellationTokenSource();
                StartTimer(cancellation.Token);
            }
        }

        /// <summary>
        /// Cancels the pending delay, so its run and every later one of this chain never come.
        /// </summary>
        public void Stop() {
            lock (lockObj) {
                try {
                    if (task != null) {
                        cancellation.Cancel();
                        task = null;
                    }
                }
                catch (System.InvalidOperationException) {
                }
            }
        }

        private void StartTimer(CancellationToken token) {
            lock (lockObj) {
                task = Task.Delay(GetMillisToWait(INTERVAL_MINUTES), token).ContinueWith(t => {
                    // DateTime.Now is read after the delay, so institutions are added only when
                    // the wake-up lands at the full hour.
                    syncComponent.Sync(true, DateTime.Now.Minute == 0);
                    // This reschedules with the same token. Once that token is cancelled, the
                    // delay and the continuation are skipped, which ends the chain.
                    StartTimer(token);
                }, token);
            }
        }

        /// <summary>
        /// Example at 10:07:20.300: minutes go 52, 37, 22, 7; seconds are 39 and milliseconds 700.
        /// That gives (7*60+39)*1000+700 = 459700 ms, waking at 10:15:00.000.
        /// </summary>
        private int GetMillisToWait(int interval) {
            DateTime time = DateTime.Now;

            int minutes = 59 - time.Minute;
            while (minutes >= interval) {
                minutes -= interval;
            }
            int seconds = 59 - time.Second;
            int milliseconds = 1000 - time.Millisecond;

            return ((minutes * 60) + seconds) * 1000 + milliseconds;
        }

    }

}
