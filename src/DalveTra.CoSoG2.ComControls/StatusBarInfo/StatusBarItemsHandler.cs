/*
 * Polls the connection and the parameter save state on a background thread and pushes the result
 * into every status-bar control. At construction it finds the controls in all open windows and the
 * BasicParBase items among the sibling controls. Every 300 ms it derives one StatusBarState, plus
 * a list of unsaved names. It then marshals a single update for all controls onto the UI thread.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;
using DalveTra.CoSoG2.ComControls.BasicPar;
using DalveTra.LanreLio.Core;
using DalveTra.WpfCore.ObjectHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace DalveTra.CoSoG2.ComControls.StatusBarInfo
{
    class StatusBarItemsHandler
    {
        /// <summary>
        /// Filled once in the constructor, so status bars in windows opened later are never
        /// updated.
        /// </summary>
        List<ComControlsStatusBarInfo> comControlsStatusBarItems = new List<ComControlsStatusBarInfo>();

        List<BasicParBase> basicParItems;
        private LanreLioQuerySet querySet;
        ThreadCreator threadCreator;

        /// <summary>
        /// Must be called on the UI thread, because it enumerates Application.Current.Windows.
        /// Every field is set before Start, so the thread never sees them unassigned.
        /// </summary>
        internal StatusBarItemsHandler(SynchronizeSiblings syncSiblings, LanreLioQuerySet querySet)
        {
            CollectAllGraphicalElements();
            basicParItems = syncSiblings.MainComControls.OfType<BasicParBase>().ToList();
            this.querySet = querySet;

            threadCreator = new ThreadCreator(ThreadMethod, $"{nameof(StatusBarItemsHandler)}");
            threadCreator.Start();
        }

        private void ThreadMethod()
        {
            // WaitOne returns true once cancellation is signalled, which ends the loop; otherwise
            // each pass follows a 300 ms wait.
            while (!threadCreator.CancellationToken.WaitHandle.WaitOne(300))
            {
                try
                {
                    string unsavedElementsName = "";

                    StatusBarState currentState = StatusBarState.Ready;

                    // The checks take precedence in order: not ready, then a version mismatch, and
                    // only then unsaved parameters.
                    if (!querySet.IsReady)
                    {
                        currentState = StatusBarState.NotConnected;
                    }
                    else if (!querySet.VersionIsOK)
                    {
                        currentState = StatusBarState.VersionConflict;
                    }
                    else
                    {
                        bool anyUnsaved = false;
                        foreach (var p in basicParItems)
                        {
                            if (p.ActualIsUnequalNew)
                            {
                                anyUnsaved = true;
                                // Each name ends with a newline; for example, unsaved parameters A
                                // and B give "A\nB\n", trailing newline included.
                                unsavedElementsName += $"{p.ParName}\n";
                            }
                        }
                        if (anyUnsaved)
                        {
                            currentState = StatusBarState.NotSavedElementsPresent;
                        }
                    }


                    // Invoke blocks this thread until the UI has run the update at Background
                    // priority, so passes cannot pile up.
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        foreach (var statusBarInfo in comControlsStatusBarItems)
                        {
                            statusBarInfo.UpdateContent(currentState, unsavedElementsName);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop keeps polling, so one failing pass does not
                    // stop later updates.
                    TraceLog.Error("Unexpected Exception: " + ex);
                }
            }
        }



        /// <summary>
        /// Searches only the logical tree of each window that is open at this moment.
        /// </summary>
        private void CollectAllGraphicalElements()
        {
            foreach (var window in Application.Current.Windows)
            {
                foreach (var comControlsStatusBarInfo in ((Window)window).FindLogicalChildren<ComControlsStatusBarInfo>())
                {
                    comControlsStatusBarItems.Add(comControlsStatusBarInfo);
                }
            }
        }
    }
}
