/*
 * Shows one device status as a coloured rectangle with text, description and error details.
 * ComInterface pushes new values into UpdateStatus on the UI thread. UpdateStatus looks up the
 * status number in StatusDisplayItems for the text, brush and error flag. Sibling copies of the
 * control mirror each other through UpdateValuesFromSibling. A click raises UserInputChanged,
 * which sets ComResetRequested for the poll thread to act on.
 */
using DalveTra.Core.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DalveTra.CoSoG2.ComControls.StatusDisplay {
   /// <summary>
   /// Interaktionslogik für StatusDisplayControl.xaml
   /// </summary>
   public partial class StatusDisplayControl : ComControlBase {

      /// <summary>
      /// When true, only the rectangle fill changes to transparent; the text and error fields keep
      /// their previous values.
      /// </summary>
      private bool noColor;

      #region Properties

      /// <summary>
      /// Dependency properties so that XAML bindings see changes; text values default to "NA" or
      /// empty and numbers to 0.
      /// </summary>
      internal static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
          "StatusText", typeof(string), typeof(StatusDisplayControl),
          new UIPropertyMetadata(defaultValue: "NA"));

      public static readonly DependencyProperty IsErrorStatusProperty = DependencyProperty.Register(
          "IsErrorStatus", typeof(bool), typeof(StatusDisplayControl),
          new UIPropertyMetadata(defaultValue: false));

      internal static readonly DependencyProperty StatusDescriptionProperty = DependencyProperty.Register(
         "StatusDescription", typeof(string), typeof(StatusDisplayControl),
         new UIPropertyMetadata(defaultValue: "NA"));


      internal static readonly DependencyProperty ErrorInstProperty = DependencyProperty.Register(
          "ErrorInst", typeof(int), typeof(StatusDisplayControl), new UIPropertyMetadata(defaultValue: 0));

      internal static readonly DependencyProperty ErrorParameterProperty = DependencyProperty.Register(
          "ErrorParameter", typeof(int), typeof(StatusDisplayControl), new UIPropertyMetadata(defaultValue: 0));

      internal static readonly DependencyProperty ErrorNumberProperty = DependencyProperty.Register(
          "ErrorNumber", typeof(int), typeof(StatusDisplayControl), new UIPropertyMetadata(defaultValue: 0));

      internal static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(
          "ErrorText", typeof(string), typeof(StatusDisplayControl), new UIPropertyMetadata(defaultValue: ""));

      /// <summary>
      /// ComInterface bulk-reads ErrorNr every cycle and reads ErrorInst, ErrorParameter and
      /// ErrorText only when the status enters the error item. It writes 1 to Reset when a reset is
      /// requested.
      /// </summary>
      [System.ComponentModel.Category("CoSo Detail")]
      public ushort MeParID_ErrorNr {
         get { return (ushort)Props.Get((ushort)0); }
         set { Props.Set(value); }
      }

      [System.ComponentModel.Category("CoSo Detail")]
      public ushort MeParID_ErrorInst {
         get { return (ushort)Props.Get((ushort)0); }
         set { Props.Set(value); }
      }

      [System.ComponentModel.Category("CoSo Detail")]
      public ushort MeParID_ErrorParameter {
         get { return (ushort)Props.Get((ushort)0); }
         set { Props.Set(value); }
      }

      [System.ComponentModel.Category("CoSo Detail")]
      public ushort MeParID_ErrorText {
         get { return (ushort)Props.Get((ushort)0); }
         set { Props.Set(value); }
      }

      [System.ComponentModel.Category("CoSo Detail")]
      public ushort MeParID_Reset {
         get { return (ushort)Props.Get((ushort)0); }
         set { Props.Set(value); }
      }

      /// <summary>
      /// Written by the UI thread in UpdateValuesFromSibling and cleared by the poll thread in
      /// CheckReset.
      /// </summary>
      internal bool ComResetRequested = false;

      /// <summary>
      /// Lookup table from device status numbers to display data; ComInterface also looks here for
      /// the first IsErrorStatus item.
      /// </summary>
      [System.ComponentModel.Category("CoSo Detail")]
      public List<StatusDisplayItem> StatusDisplayItems { get; set; } = new List<StatusDisplayItem>();

      /// <summary>
      /// Last status number applied with colour, kept so siblings can replay it.
      /// </summary>
      private int statusNr;

      /// <summary>
      /// -1 means not yet read. The Current fields are filled by the bulk read, and the Old fields
      /// hold the last values sent to the UI for change detection.
      /// </summary>
      internal int ComCurrentStatus = -1, ComOldStatus = -1, ComCurrentErrorNr = -1, ComOldErrorNr = -1;

      #endregion

      public StatusDisplayControl() {
         this.InitializeComponent();
      }

      /// <summary>
      /// Reads dependency properties, so it must be called on the control's dispatcher thread.
      /// </summary>
      public void GetStatusInformation(out int errorNumber, out int errorInst, out int errorParameter,
         out string statusText, out string errorText) {
         errorNumber = this.ErrorNumber;
         errorInst = this.ErrorInst;
         errorParameter = this.ErrorParameter;
         statusText = this.StatusText;
         errorText = this.ErrorText;
      }


      internal void UpdateStatus(int newStatus, int newErrorNumber, int newErrorInst, int newErrorParameter, string newErrorText, bool newNoColor) {
         //if we are in the watchlist window the user is sharing the code, otherwise is the gui thread, in both cases we trust that we are not in some arbitary code thread
#pragma warning disable WPF0041 // Use BeginInvoke or BeginInvoke to modify SharedDispatchers.Dispatcher thread affine properties
         this.Dispatcher.VerifyAccess();
#pragma warning restore WPF0041 // Use BeginInvoke or BeginInvoke to modify SharedDispatchers.Dispatcher thread affine properties
         this.noColor = newNoColor;
         if(this.noColor) {
            this.rectStatusDisplayControl.Fill = Brushes.Transparent;
         } else {
            this.statusNr = newStatus;
            this.ErrorNumber = newErrorNumber;
            this.ErrorInst = newErrorInst;
            this.ErrorParameter = newErrorParameter;
            this.ErrorText = newErrorText;
            // FirstOrDefault picks the first item with a matching number. For an unknown number,
            // only StatusText changes to "Unknown", and the method returns before notifying
            // siblings.
            var item = this.StatusDisplayItems.Where(p => p.Number == newStatus).FirstOrDefault();
            if(item == null) {
               TraceLog.Warn("Unknown StatusNr({0}) received for {1}. MeParID {2}.{3}",
                  newStatus, this.ParName, this.MeParID, this.MeParInst);
               this.StatusText = "Unknown";
               return;
            }

            this.StatusText = item.Text;
            this.StatusDescription = item.Description;
            this.rectStatusDisplayControl.Fill = item.FillBrush;
            this.IsErrorStatus = item.IsErrorStatus;
         }
         // SuppressUpdateSiblings is true while mirroring another control, so mirrored updates are
         // not broadcast back out.
         if(!this.SuppressUpdateSiblings) {
            this.OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.ActualValueChanged));
         }
      }

      internal override void UpdateValuesFromSibling(ComControlBase sibling, UpdateSiblingsEventArgs e) {
         //this function work always in GUI thread!!!!!!
#pragma warning disable WPF0041 // Use BeginInvoke or BeginInvoke to modify SharedDispatchers.Dispatcher thread affine properties
         this.Dispatcher.VerifyAccess();
#pragma warning restore WPF0041 // Use BeginInvoke or BeginInvoke to modify SharedDispatchers.Dispatcher thread affine properties
         var othCont = (StatusDisplayControl)sibling;
         switch(e.Option) {
            case UpdateSiblingsEventArgs.Options.ActualValueChanged:
               // Skips the control that raised the event, since it already holds these values.
               if(this == sibling) { return; }
               this.SuppressUpdateSiblings = true;
               this.UpdateStatus(othCont.statusNr, othCont.ErrorNumber, othCont.ErrorInst,
                  othCont.ErrorParameter, othCont.ErrorText, othCont.noColor);
               this.SuppressUpdateSiblings = false;
               break;
            case UpdateSiblingsEventArgs.Options.UserInputChanged:
               //If no comControl is Master take the values from this control
               if(this.MainControl != null) { return; }
               //otherwise use this values for connection
               this.ComResetRequested = true;
               break;
            case UpdateSiblingsEventArgs.Options.Initialize:
               if(this == sibling) { return; }
               // Copies configuration, not live values, from the sibling; the status and error IDs
               // not listed here keep their own values.
               this.ParName = othCont.ParName;
               this.ParDescription = othCont.ParDescription;
               this.StatusDisplayItems = othCont.StatusDisplayItems;
               this.MeParID_ErrorNr = othCont.MeParID_ErrorNr;
               this.MeParID_ErrorText = othCont.MeParID_ErrorText;
               this.MeParID_Reset = othCont.MeParID_Reset;
               break;
            default:

               break;
         }
      }

      internal string StatusText {
         get { return (string)GetValue(StatusTextProperty); }
         set {
            SetValue(StatusTextProperty, value);
         }
      }

      public bool IsErrorStatus {
         get { return (bool)GetValue(IsErrorStatusProperty); }
         set {
            SetValue(IsErrorStatusProperty, value);
         }
      }

      internal string StatusDescription {
         get { return (string)GetValue(StatusDescriptionProperty); }
         set { SetValue(StatusDescriptionProperty, value); }
      }


      internal int ErrorInst {
         get { return (int)GetValue(ErrorInstProperty); }
         set {
            SetValue(ErrorInstProperty, value);
         }
      }

      internal int ErrorParameter {
         get { return (int)GetValue(ErrorParameterProperty); }
         set {
            SetValue(ErrorParameterProperty, value);
         }
      }

      internal int ErrorNumber {
         get { return (int)GetValue(ErrorNumberProperty); }
         set {
            SetValue(ErrorNumberProperty, value);
         }
      }

      internal string ErrorText {
         get { return (string)GetValue(ErrorTextProperty); }
         set {
            SetValue(ErrorTextProperty, value);
         }
      }

      /// <summary>
      /// Sends nothing itself: the broadcast leads to ComResetRequested, and CheckReset writes the
      /// reset parameter on the next poll.
      /// </summary>
      private void SendResetCommand(object sender, MouseButtonEventArgs e) {
         this.OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.UserInputChanged));
      }

      private void TxtInput_MouseEnterLeave(object sender, MouseEventArgs e) {
         // The same handler serves both mouse enter and leave, and anchors the popup to the
         // element that raised the event.
         this.PopUpToolTipInfo.OpenPopUp((FrameworkElement)sender);
      }
   }
}
