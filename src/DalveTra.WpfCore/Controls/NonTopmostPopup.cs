/*
 * Keeps a WPF Popup's native window out of the global topmost band unless IsTopmost is set or the
 * user is working with its parent window, and keeps the popup repositioned as that window moves,
 * resizes or scrolls. Opening subscribes to the parent window's activation, move and size events
 * and to a nearby ScrollViewer, and closing unsubscribes them. Window activation and a left click
 * inside the popup raise it to topmost, while deactivation with IsTopmost false drops it back.
 * Every z-order change goes through SetTopmostState, which caches the last applied state so
 * repeated requests skip the native calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using DalveTra.WpfCore.ObjectHelper;
using DalveTra.WpfCore.Win32;

namespace DalveTra.WpfCore.Controls
{
    /// <summary>
    /// WPF Popup with a few additional functions:
    ///  - Possibility to disable topmost function via <see cref="IsTopmost"/>
    ///  - Popup stays behind a new window opening from the Popup
    ///  - Popup stays behind its parent window, until that window overlaps its position
    ///  - Popup moves with its parent window
    /// </summary>
    public class NonTopmostPopup : Popup
    {
        // SWP_NOSIZE | SWP_NOMOVE | SWP_NOREDRAW | SWP_NOACTIVATE | SWP_NOOWNERZORDER | SWP_NOSENDCHANGING
        private const uint SetWindowPosFlags = 0x061B;

        /// <summary>
        /// Defaults to false, so the popup is non-topmost unless this is set; each change is pushed
        /// to the native window through OnIsTopmostChanged.
        /// </summary>
        public static readonly DependencyProperty IsTopmostProperty = DependencyProperty.Register(
            nameof(IsTopmost), typeof(bool), typeof(NonTopmostPopup),
            new FrameworkPropertyMetadata(false, OnIsTopmostChanged));

        public bool IsTopmost
        {
            get { return (bool)GetValue(IsTopmostProperty); }
            set { SetValue(IsTopmostProperty, value); }
        }

        public static readonly DependencyProperty ArrowTopBottomShiftMarginProperty = DependencyProperty.Register(
            nameof(ArrowTopBottomShiftMargin), typeof(Thickness), typeof(NonTopmostPopup),
            new PropertyMetadata(new Thickness()));

        public Thickness ArrowTopBottomShiftMargin
        {
            get { return (Thickness)GetValue(ArrowTopBottomShiftMarginProperty); }
            set { SetValue(ArrowTopBottomShiftMarginProperty, value); }
        }

        public static readonly DependencyProperty ArrowLeftRightVerticalAlignmentProperty = DependencyProperty.Register(
            nameof(ArrowLeftRightVerticalAlignment), typeof(VerticalAlignment), typeof(NonTopmostPopup),
            new PropertyMetadata(VerticalAlignment.Top));

        public VerticalAlignment ArrowLeftRightVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(ArrowLeftRightVerticalAlignmentProperty); }
            set { SetValue(ArrowLeftRightVerticalAlignmentProperty, value); }
        }

        /// <summary>
        /// Last z-order state sent to the native window; it stays null until SetTopmostState
        /// completes once, so the first request is never skipped by the cache check.
        /// </summary>
        private bool? _appliedTopMost;
        /// <summary>
        /// Set on the first open so the click handler on Child is added only once across repeated
        /// open and close cycles.
        /// </summary>
        private bool _alreadyLoaded;
        private Window _parentWindow;
        /// <summary>
        /// Kept from open time so the close handler unsubscribes from the same ScrollViewer
        /// instance.
        /// </summary>
        private ScrollViewer subscribedScrollViewer;

        public NonTopmostPopup()
        {
            Opened += OnPopupOpened;
            Closed += OnPopupClosed;
        }

        private void OnPopupOpened(object sender, EventArgs e)
        {
            // Without a window hosting PlacementTarget there is nothing to follow, so the popup
            // opens without parent tracking.
            _parentWindow = Window.GetWindow(PlacementTarget);
            if (_parentWindow == null)
            {
                return;
            }

            _parentWindow.Activated += OnParentWindowActivated;
            _parentWindow.Deactivated += OnParentWindowDeactivated;
            _parentWindow.LocationChanged += WindowMovedOrReseized;
            _parentWindow.SizeChanged += WindowMovedOrReseized;

            // Scrolling moves the target on screen without moving the window, so scroll changes
            // are handled like window moves.
            subscribedScrollViewer = _parentWindow.FindClosestLogicalChildren<ScrollViewer>(5);
            if (subscribedScrollViewer != null)
            {
                subscribedScrollViewer.ScrollChanged += WindowMovedOrReseized;
            }


            // Runs the reposition once right away so the popup starts aligned with the target's
            // current position.
            WindowMovedOrReseized(null, null);

            if (_alreadyLoaded)
            {
                return;
            }
            _alreadyLoaded = true;
            // handledEventsToo is true, so the handler still runs when a control inside the popup
            // marks the click as handled.
            Child?.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnChildPreviewMouseLeftButtonDown), true);
        }

        private void WindowMovedOrReseized(object sender, EventArgs e)
        {
            MovePopupWithWindow();
            if (PlacementTarget is FrameworkElement target)
            {
                PopupPositioningHelper.CheckForEdgeCollision(this, target);
                PopupPositioningHelper.MoveArrowLocation(this, target);
            }
        }

        private void MovePopupWithWindow()
        {
            // Changing HorizontalOffset by 0.01 and restoring it makes the Popup recompute its
            // placement against the target's current screen position, while the final offset stays
            // the same.
            double horOff = HorizontalOffset;
            HorizontalOffset = horOff + 0.01;
            HorizontalOffset = horOff;
        }

        private void OnPopupClosed(object sender, EventArgs e)
        {
            _parentWindow = Window.GetWindow(PlacementTarget);
            if (_parentWindow == null)
            {
                return;
            }

            _parentWindow.Activated -= OnParentWindowActivated;
            _parentWindow.Deactivated -= OnParentWindowDeactivated;
            _parentWindow.LocationChanged -= WindowMovedOrReseized;
            _parentWindow.SizeChanged -= WindowMovedOrReseized;

            if (subscribedScrollViewer != null)
            {
                subscribedScrollViewer.ScrollChanged -= WindowMovedOrReseized;
            }
        }

        private void OnParentWindowActivated(object sender, EventArgs e)
        {
            SetTopmostState(true);
        }

        private void OnParentWindowDeactivated(object sender, EventArgs e)
        {
            // With IsTopmost true the popup stays topmost after the window loses focus; otherwise
            // it drops back so other windows can cover it.
            if (!IsTopmost)
            {
                SetTopmostState(IsTopmost);
            }
        }

        private void OnChildPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking into the popup raises it, and if the parent window is inactive and the
            // popup is not meant to stay topmost, the window is activated as well, so its
            // Activated handler keeps the popup raised.
            SetTopmostState(true);
            if (_parentWindow != null && !_parentWindow.IsActive && !IsTopmost)
            {
                _parentWindow.Activate();
            }
        }

        private static void OnIsTopmostChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var popup = (NonTopmostPopup)obj;
            popup.SetTopmostState(popup.IsTopmost);
        }

        private void SetTopmostState(bool isTop)
        {
            // Example: two Activated events in a row both request true; the second finds
            // _appliedTopMost already true and returns without a native call.
            if (_appliedTopMost.HasValue && _appliedTopMost == isTop)
            {
                return;
            }

            if (Child == null)
            {
                return;
            }

            // The popup content lives in its own HwndSource; until that exists nothing can change,
            // and the cache is left unset so a later call retries.
            if (!(PresentationSource.FromVisual(Child) is HwndSource hwndSource))
            {
                return;
            }

            IntPtr hWnd = hwndSource.Handle;
            // The current screen position is passed back unchanged alongside the z-order target.
            if (!WindowApi.GetWindowRect(hWnd, out var r))
            {
                return;
            }

            if (isTop)
            {
                WindowApi.SetWindowPos(hWnd, WindowApi.HWND_TOPMOST, r.Left, r.Top, (int)Width, (int)Height,
                    SetWindowPosFlags);
            }
            else
            {
                // Leaving the topmost band takes three calls: to the bottom, then to the top, then
                // clearing the topmost flag, which ends with the popup above the other non-topmost
                // windows.
                WindowApi.SetWindowPos(hWnd, WindowApi.HWND_BOTTOM, r.Left, r.Top, (int)Width, (int)Height,
                    SetWindowPosFlags);
                WindowApi.SetWindowPos(hWnd, WindowApi.HWND_TOP, r.Left, r.Top, (int)Width, (int)Height,
                    SetWindowPosFlags);
                WindowApi.SetWindowPos(hWnd, WindowApi.HWND_NOTOPMOST, r.Left, r.Top, (int)Width, (int)Height,
                    SetWindowPosFlags);
            }

            _appliedTopMost = isTop;
        }

        protected override void OnOpened(EventArgs e)
        {
            // Applies the configured state before base raises Opened, so the popup's window starts
            // in the right z-order band.
            SetTopmostState(IsTopmost);
            base.OnOpened(e);
        }
    }
}
