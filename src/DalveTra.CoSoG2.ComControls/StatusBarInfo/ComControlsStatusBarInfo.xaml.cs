/*
 * A WPF status-bar control that shows a message for a connection/save state, plus the names of
 * unsaved parameters. Its three dependency properties are meant to be bound from the XAML view.
 * UpdateContent is the single entry point that changes them together. A mouse-button handler
 * forwards to BasicParBase.WriteConfigTrigger.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Windows;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using DalveTra.Core.Diagnostics;
using DalveTra.CoSoG2.ComControls;
using DalveTra.CoSoG2.ComControls.BasicPar;
using DalveTra.WpfCore.ObjectHelper;
using DalveTra.CoSoG2.MiscControls;

namespace DalveTra.CoSoG2.ComControls.StatusBarInfo
{
    /// <summary>
    /// Interaction logic for ComControlsStatusBarInfo.xaml
    /// </summary>
    public partial class ComControlsStatusBarInfo : UserControl
    {

        #region Dependency Properties


        /// <summary>
        /// Text shown in the bar; it reads "NA" until the first UpdateContent call replaces it.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                nameof(Message),
                typeof(string),
           typeof(ComControlsStatusBarInfo),
           new PropertyMetadata("NA")
       );
        internal string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        /// <summary>
        /// Newline-separated names of unsaved parameters; it is empty by default and whenever
        /// nothing is unsaved.
        /// </summary>
        public static readonly DependencyProperty UnsavedNamesProperty =
            DependencyProperty.Register(
                nameof(UnsavedNames),
                typeof(string),
           typeof(ComControlsStatusBarInfo),
           new PropertyMetadata("")
       );
        internal string UnsavedNames
        {
            get => (string)GetValue(UnsavedNamesProperty);
            set => SetValue(UnsavedNamesProperty, value);
        }


        /// <summary>
        /// The state last passed to UpdateContent, starting as NotConnected before any update
        /// arrives.
        /// </summary>
        public static readonly DependencyProperty CurrentStateProperty =
            DependencyProperty.Register(
                nameof(CurrentState),
                typeof(StatusBarState),
                typeof(ComControlsStatusBarInfo),
                new PropertyMetadata(StatusBarState.NotConnected)
            );
        internal StatusBarState CurrentState
        {
            get => (StatusBarState)GetValue(CurrentStateProperty);
            set => SetValue(CurrentStateProperty, value);
        }

        #endregion
        
        public ComControlsStatusBarInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets dependency properties, so it must run on the control's UI thread;
        /// StatusBarItemsHandler calls it through the dispatcher for that reason.
        /// </summary>
        internal void UpdateContent(StatusBarState statusBarState, string unsavedElementsName)
        {
            UnsavedNames = unsavedElementsName;
            // A state with no case here leaves Message at its previous text, while UnsavedNames
            // and CurrentState are still updated.
            switch (statusBarState)
            {
                case StatusBarState.NotConnected:
                    Message = "Not connected!";
                    break;
                case StatusBarState.VersionConflict:
                    Message = "Version Conflict!";
                    break;
                case StatusBarState.Ready:
                    Message = "Ready";
                    break;
                case StatusBarState.NotSavedElementsPresent:
                    Message = "Unsaved parameters.";
                    break;
            }
            // Because this is assigned after Message and UnsavedNames, anything reacting to the
            // state change already sees the matching text.
            CurrentState = statusBarState;
        }


        /// <summary>
        /// Mouse-button handler that ignores its arguments and calls the static
        /// BasicParBase.WriteConfigTrigger.
        /// </summary>
        private void SendWriteConfigCommand(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BasicParBase.WriteConfigTrigger();
        }

    }
}
