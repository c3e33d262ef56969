/*
 * Tracks, per call id, whether the caller's number matched several contacts and a selection window
 * must let the user pick one. Each entry holds the window (null until first opened), the called
 * number, the candidate contacts, a needed flag and a taken flag, and is replaced as a whole on
 * every change. An entry is registered on the selection-needed event, gets its window on open, has
 * needed cleared by SetWasSelected and taken cleared by CloseSelectionWindow, and is removed by
 * CloseCall. A single lock guards the dictionary, and window work is handed to the App dispatcher.
 */
using DatevClient.DatevSddModel;
using DatevClient.Frontend.Api;
using DatevClient.Service;
using DatevClient.Service.Api.EventHandler;
using log4net;
using Ninject;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DatevClient.Frontend.EventHandler
{
    /// <summary>
    /// Class for handling events from the non-UI thread.
    /// </summary>
    class SelectionNeededEventHandler : ISelectionNeededEventHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// <see cref="App"/>
        /// </summary>
        [Inject]
        public App app { private get; set; }

        /// <summary>
        /// Contains all open or pending open <see cref="ISelectionWindow"/> for each call id. It contains a tuple of <see cref="ISelectionWindow"/>, the number which was called and the list of contacts to select from. Also it contains a flag whether a selection is needed and a flag which contains whether this selection was taken.
        /// </summary>
        private readonly Dictionary<Guid, Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool>> selectionWindows = new Dictionary<Guid, Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool>>();

        /// <summary>
        /// Lock for synchronization of multi-threading access
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.HandleSelectionNeededEvent(Guid, string, List{DatevContact})"/>
        /// </summary>
        public void HandleSelectionNeededEvent(Guid callId, string number, List<DatevContact> contacts)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                // Only the first event for a call registers contacts; later events for the same id
                // are ignored, so the candidate list never changes while the entry exists.
                if (selectionWindows.ContainsKey(callId))
                {
                    return;
                }

                // No window is created here; it stays null until OpenSelectionWindow runs, which
                // CloseCall relies on when it skips closing.
                selectionWindows[callId] = new Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool>(null, number, contacts, /*needed*/true, /*taken*/false);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.OpenSelectionWindow"/>
        /// </summary>
        public void OpenSelectionWindow(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!selectionWindows.ContainsKey(callId))
                {
                    return;
                }

                // Taken set means a window is already shown for this call, so a second open
                // request does nothing.
                if (selectionWindows[callId].Item5)
                {
                    // Only open selection window when user hasn't decide yet
                    return;
                }

                app.InvokeIfNeeded(() =>
                {
                    Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool> selectionInfo = selectionWindows[callId];
                    // A fresh window is created on every open and needed is forced back to true,
                    // so reopening after SetWasSelected resets it; the entry is re-read inside the
                    // dispatched action rather than before it.
                    selectionWindows[callId] = new Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool>(Ninjector.GetKernel().Get<ISelectionWindow>(), selectionInfo.Item2, selectionInfo.Item3, true, /*taken*/true);
                    selectionWindows[callId].Item1.Show(callId, selectionInfo.Item2, selectionInfo.Item3);
                });
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.MoveSelectionWindow"/>
        /// </summary>
        public void MoveSelectionWindow(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!selectionWindows.ContainsKey(callId))
                {
                    return;
                }

                // Moving is only meaningful while a window is shown; before the first open Item1
                // is still null.
                if (!selectionWindows[callId].Item5)
                {
                    // Only move selection window when user has decided for this one
                    return;
                }

                app.InvokeIfNeeded(() =>
                {
                    selectionWindows[callId].Item1.Move();
                });
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.CloseCall"/>
        /// </summary>
        public void CloseCall(Guid callId)
        {
            ISelectionWindow selectionWindow;

            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!selectionWindows.ContainsKey(callId))
                {
                    return;
                }

                // Only the window reference is taken under the lock; the entry stays in the
                // dictionary until the removal below.
                selectionWindow = selectionWindows[callId].Item1;
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }

            // The lock is released around the UI-thread close, so it is not held during that call,
            // and is taken again only for the removal.
            if (selectionWindow != null)
            {
                app.InvokeIfNeeded(() =>
                {
                    selectionWindow.Close();
                });
            }

            System.Threading.Monitor.Enter(lockObj);
            try
            {
                log.Info($"Removing addressee selection window for call {callId}");
                selectionWindows.Remove(callId);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.CloseSelectionWindow"/>
        /// </summary>
        public void CloseSelectionWindow(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (selectionWindows.ContainsKey(callId))
                {
                    Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool> selectionInfo = selectionWindows[callId];
                    // Clears only taken and keeps the window, contacts and needed flag, so the
                    // entry can be opened again later and WasSelected can become true.
                    selectionWindows[callId] = new Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool>(selectionInfo.Item1, selectionInfo.Item2, selectionInfo.Item3, selectionInfo.Item4, /*taken*/false);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// True for any registered call, whatever the state of its flags.
        /// </summary>
        public bool IsSelectable(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                return selectionWindows.ContainsKey(callId);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.IsSelectionNeeded"/>
        /// </summary>
        public bool IsSelectionNeeded(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!selectionWindows.ContainsKey(callId))
                {
                    return false;
                }

                // Unknown call ids report false, so callers treat them as needing no selection.
                return selectionWindows[callId].Item4;
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.WasSelected"/>
        /// </summary>
        public bool WasSelected(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!selectionWindows.ContainsKey(callId))
                {
                    return false;
                }

                // True only once the user has chosen (needed cleared) and the window is no longer
                // shown (taken cleared). Example: (null, n, c, true, false) opens to (w, n, c,
                // true, true), SetWasSelected gives (w, n, c, false, true) and WasSelected is
                // false, then CloseSelectionWindow gives (w, n, c, false, false) and it becomes
                // true.
                return !selectionWindows[callId].Item4 && !selectionWindows[callId].Item5;
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// <see cref="ISelectionNeededEventHandler.SetWasSelected"/>
        /// </summary>
        public void SetWasSelected(Guid callId)
        {
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                if (!selectionWindows.ContainsKey(callId))
                {
                    return;
                }

                Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool> selectionInfo = selectionWindows[callId];
                // Clears needed but keeps taken, so an open window is still treated as shown until
                // CloseSelectionWindow runs.
                selectionWindows[callId] = new Tuple<ISelectionWindow, string, List<DatevContact>, bool, bool>(selectionInfo.Item1, selectionInfo.Item2, selectionInfo.Item3, /*needed*/false, selectionInfo.Item5);
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }
    }
}
