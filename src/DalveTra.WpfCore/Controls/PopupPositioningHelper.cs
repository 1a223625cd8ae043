/*
 * Adjusts a popup after it opens, by comparing the screen positions of the popup's child and the
 * element that triggered it. CheckForEdgeCollision flips the Left/Right or Top/Bottom placement to
 * the side the popup actually landed on, and MoveArrowLocation then places the arrow for that
 * placement. Both return early while the child has no presentation source, because PointToScreen
 * needs one, and leave other placement modes untouched.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalveTra.WpfCore.Controls
{
    public static class PopupPositioningHelper
    {
        public static void CheckForEdgeCollision(Popup popup, FrameworkElement triggerObject)
        {
            if (PresentationSource.FromVisual(popup.Child) == null)
            {
                // This popup isnt ready yet, skip it.
                return;
            }
            var triggerObjectAbsolutePosition = triggerObject.PointToScreen(new Point(0, 0));
            var childAbsolutePosition = popup.Child.PointToScreen(new Point(0, 0));

            switch (popup.Placement)
            {
                case PlacementMode.Left:
                case PlacementMode.Right:
                    // If WPF pushed the popup across the trigger near a screen edge, this records
                    // where it really went: trigger at X 800 and child at 500 gives Left.
                    if (triggerObjectAbsolutePosition.X > childAbsolutePosition.X)
                    {
                        popup.Placement = PlacementMode.Left;
                    }
                    else
                    {
                        popup.Placement = PlacementMode.Right;
                    }
                    return;
                case PlacementMode.Top:
                case PlacementMode.Bottom:
                    if (triggerObjectAbsolutePosition.Y > childAbsolutePosition.Y)
                    {
                        popup.Placement = PlacementMode.Top;
                    }
                    else
                    {
                        popup.Placement = PlacementMode.Bottom;
                    }
                    return;
            }
        }

        public static void MoveArrowLocation(NonTopmostPopup popup, FrameworkElement triggerObject)
        {
            if (PresentationSource.FromVisual(popup.Child) == null)
            {
                // This popup isnt ready yet, skip it.
                return;
            }
            Point triggerObjectAbsolutePosition = triggerObject.PointToScreen(new Point(0, 0));
            Point childAbsolutePosition = popup.Child.PointToScreen(new Point(0, 0));

            var dpi = VisualTreeHelper.GetDpi(triggerObject);
            switch (popup.Placement)
            {
                case PlacementMode.Top:
                case PlacementMode.Bottom:
                    {
                        // Screen points are in device pixels, so the offset is divided by the DPI
                        // scale to get a margin: trigger 300, child 200, scale 1.5 gives a left
                        // margin of about 66.7.
                        popup.ArrowTopBottomShiftMargin = new Thickness((triggerObjectAbsolutePosition.X - childAbsolutePosition.X) / dpi.DpiScaleX, 0, 0, 0);
                        break;
                    }
                case PlacementMode.Left:
                case PlacementMode.Right:
                    {
                        // This offset is in raw device pixels: a trigger 20 pixels below the
                        // popup's top puts the arrow at the bottom.
                        if(triggerObjectAbsolutePosition.Y - childAbsolutePosition.Y > 10)
                            popup.ArrowLeftRightVerticalAlignment = VerticalAlignment.Bottom;
                        else
                            popup.ArrowLeftRightVerticalAlignment = VerticalAlignment.Top;
                        break;
                    }
            }
        }
    }
}
