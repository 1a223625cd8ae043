/*
 * Polls the device every 300 ms on a background thread and pushes each status display's current
 * state to the UI. The constructor takes a snapshot of the StatusDisplayControl siblings and
 * starts the thread. Each cycle, UpdateValues bulk-reads the status and error number into each
 * control's Com* fields. When either value changes, it reads the error details and queues
 * UpdateStatus on the UI dispatcher. CheckReset then sends any reset the UI has flagged. A failed
 * cycle clears the static flag and blanks every control. The UI thread sets ComResetRequested and
 * this thread clears it.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace DalveTra.CoSoG2.ComControls.StatusDisplay {
   public class ComInterface {

      /// <summary>
      /// Shared by all instances: true after a cycle in which every step succeeded, false after any
      /// failure.
      /// </summary>
      public static bool IsInitializedAfterConnect;
      private ThreadCreator threadCreator;
      private LanreLioQuerySet querySet;
      private LanreLioBasicCmd basicCmd;
      private LanreLioG2Cmd g2Cmd;
      private SynchronizeSiblings synchronizeSiblings;
      private List<StatusDisplayControl> statusDisplays;

      internal ComInterface(LanreLioQuerySet querySet, SynchronizeSiblings syncSiblings) {
         this.synchronizeSiblings = syncSiblings;
         // Snapshot taken once; controls added to MainComControls later are never polled.
         this.statusDisplays = this.synchronizeSiblings.MainComControls.OfType<StatusDisplayControl>().ToList();
         this.querySet = querySet;
         this.threadCreator = new ThreadCreator(this.ThreadMethod, "ComControls.StatusDisplay");
         this.threadCreator.Start();
      }

      private void ThreadMethod() {
         // Both command objects are created on the poll thread before the loop and are used only
         // from it.
         this.basicCmd = new LanreLioBasicCmd(this.querySet);
         this.g2Cmd = new LanreLioG2Cmd(this.querySet);

         while(!this.threadCreator.CancellationToken.IsCancellationRequested) {
            var isError = false;
#pragma warning disable CA2000 // Dispose objects before losing scope
            // WaitOne returns true as soon as cancellation is signalled, so the thread exits
            // without a final poll; otherwise each cycle starts after a 300 ms pause.
            if(this.threadCreator.CancellationToken.WaitHandle.WaitOne(300)) { return; }
#pragma warning restore CA2000 // Dispose objects before losing scope
            // Short-circuit order matters: a bad version skips both reads, and a failed
            // UpdateValues skips CheckReset, so any pending reset waits for the next good cycle.
            if(!this.querySet.VersionIsOK || !this.UpdateValues() || !this.CheckReset()) { isError = true; }
            if(isError) { 
               ComInterface.IsInitializedAfterConnect = false; 
               this.SetAllElementsToNoColor(); 
            } else {
               ComInterface.IsInitializedAfterConnect = true; 
            }
         }
      }

      /// <summary>
      /// The flag is cleared before sending, so a reset whose send throws is dropped rather than
      /// retried, and the method returns false.
      /// </summary>
      private bool CheckReset() {
         foreach(var item in this.statusDisplays) {
            if(this.threadCreator.CancellationToken.IsCancellationRequested) { return false; }
            if(item.ComResetRequested) {
               item.ComResetRequested = false;
               try {
                  TraceLog.Info("Sending Reset Command. MeParID: {0}.{1}", item.MeParID_Reset, item.MeParInst);
                  _ = this.basicCmd.SetINT32Value(null, item.MeParID_Reset, item.MeParInst, 1);
               } catch(ComCommandException ex) {
                  TraceLog.Warn("Exception: {0}", ex.Message);
                  return false;
               }
            }
         }
         return true;
      }

      /// <summary>
      /// Each control adds two bulk elements, its status ID and its error-number ID, with itself as
      /// Parent so the results can be routed back.
      /// </summary>
      private bool UpdateValues() {
         try {
            var bulkParElementList = new List<LanreLioG2Cmd.BulkParElement>();
            foreach(var item in this.statusDisplays) {
               bulkParElementList.Add(new LanreLioG2Cmd.BulkParElement(item.MeParID, item.MeParInst,
                  LanreLioG2Cmd.MeParType.@int, item));
               bulkParElementList.Add(new LanreLioG2Cmd.BulkParElement(item.MeParID_ErrorNr, item.MeParInst,
                  LanreLioG2Cmd.MeParType.@int, item));
            }
            this.QueryAndSetBulkParElements(bulkParElementList);
            foreach(var statusDisplayControl in this.statusDisplays) {
               if(this.threadCreator.CancellationToken.IsCancellationRequested) { return false; }
               // Example: old status 2 and current 2, but the error number goes from 0 to 5; the
               // second test fires, so the display is refreshed even though the status is
               // unchanged.
               if(statusDisplayControl.ComOldStatus != statusDisplayControl.ComCurrentStatus ||
                  statusDisplayControl.ComCurrentErrorNr != statusDisplayControl.ComOldErrorNr) {
                  // The error details are fetched with four extra reads only when the current
                  // status equals the first item flagged IsErrorStatus; any other status is shown
                  // as "<No Error>".
                  if(statusDisplayControl.ComCurrentStatus == statusDisplayControl.StatusDisplayItems.
                     Where(p => p.IsErrorStatus).First().Number) {
                     var errorNr = this.basicCmd.GetINT32Value(null, statusDisplayControl.MeParID_ErrorNr, statusDisplayControl.MeParInst);
                     var errorInst = this.basicCmd.GetINT32Value(null, statusDisplayControl.MeParID_ErrorInst, statusDisplayControl.MeParInst);
                     var errorParameter = this.basicCmd.GetINT32Value(null, statusDisplayControl.MeParID_ErrorParameter, statusDisplayControl.MeParInst);
                     var ErrorText = this.g2Cmd.GetBigData(null, statusDisplayControl.MeParID_ErrorText, statusDisplayControl.MeParInst,  LanreLioG2Cmd.MeParType.@string);
                     this.SetStatusToGrphicalElement(statusDisplayControl, statusDisplayControl.ComCurrentStatus,
                        errorNr, errorInst, errorParameter, ErrorText, false);
                  } else {
                     this.SetStatusToGrphicalElement(statusDisplayControl, statusDisplayControl.ComCurrentStatus,
                        0, 0, 0, "<No Error>", false);
                  }
                  // Recording the old values only after queuing the UI update keeps the next cycle
                  // from resending the same state.
                  statusDisplayControl.ComOldStatus = statusDisplayControl.ComCurrentStatus;
                  statusDisplayControl.ComOldErrorNr = statusDisplayControl.ComCurrentErrorNr;
               }
               //Save read Time
               statusDisplayControl.LastReadTimeInternal = DateTime.Now;
            }
         } catch(ComCommandException ex) {
            TraceLog.Warn("Exception: {0}", ex.Message);
            return false;
         }
         return true;
      }

      private void QueryAndSetBulkParElements(List<LanreLioG2Cmd.BulkParElement> bulkElements) {
         this.g2Cmd.BulkParRead(null, bulkElements);
         foreach(var item in bulkElements) {
            // Results are matched by parameter ID against the parent's two IDs; an element
            // matching neither leaves the control unchanged.
            var parent = (StatusDisplayControl)item.Parent;
            if(parent.MeParID == item.ParameterId) {
               parent.ComCurrentStatus = (int)item.Value;
            } else if(parent.MeParID_ErrorNr == item.ParameterId) {
               parent.ComCurrentErrorNr = (int)item.Value;
            }
         }
      }

      private void SetAllElementsToNoColor() {
         foreach(var item in this.statusDisplays) {
            // Resetting ComOldStatus to -1 forces a redraw once polling recovers: a device status
            // of 3 then differs from -1 and repaints the control.
            item.ComOldStatus = -1;
            this.SetStatusToGrphicalElement(item, -1, -1, -1, -1, "", true);
         }
      }

      private void SetStatusToGrphicalElement(StatusDisplayControl parItem, int newStatus,
         int errorNumber, int errorInst, int errorParameter, string ErrorText, bool noColor) {

#pragma warning disable CA1806 // Do not ignore method results
         // BeginInvoke queues the update at Normal priority and returns at once, because
         // UpdateStatus calls VerifyAccess and must run on the UI thread.
         _ = Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
         {
            parItem.UpdateStatus(newStatus, errorNumber, errorInst, errorParameter, ErrorText, noColor);
         }));
#pragma warning restore CA1806 // Do not ignore method results
      }
   }
}
