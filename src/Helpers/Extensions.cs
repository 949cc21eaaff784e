/*
 * Visual-tree helpers for finding an enclosing element of a given type and scrolling a
 * ScrollViewer so an element inside it is brought into view. EnsureVisibleInScrollViewer chains
 * the two.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obralio.PuTTY.Helpers
{
    public static class Extensions
    {
        public static T FindParentOf<T>(this UIElement element) where T : UIElement
        {
            var elementFrom = FindParentOf(element, typeof (T)) as T;
            return elementFrom;
        }

        public static DependencyObject FindParentOf(DependencyObject element, Type type)
        {
            // The check runs before the first step up, so an element that is itself of the type is
            // returned; null comes back when the root is passed without a match.
            while (true)
            {
                if (type.IsInstanceOfType(element))
                    return element;
                var depObject = VisualTreeHelper.GetParent(element);
                if (depObject == null)
                    return null;
                element = depObject;
            }
        }

        public static void EnsureVisible(this ScrollViewer scroller, UIElement element)
        {
            // Layout is refreshed first so the extent and the transform below reflect current
            // sizes.
            scroller.UpdateLayout();
            var maxScroll = scroller.ExtentHeight - scroller.ViewportHeight;

            var pos = scroller.TransformToVisual(element).Transform(new Point(0, 0));
            // pos.Y is minus the element's distance below the viewport top; offset 100 with the
            // element 300 below gives 400, which extent 1000 and viewport 800 clamp to 200.
            var considered = scroller.VerticalOffset - pos.Y;
            if (considered > maxScroll)
                considered = maxScroll;
            else if (considered < 0)
                considered = 0;
            scroller.ScrollToVerticalOffset(considered);
        }

        public static void EnsureVisibleInScrollViewer(this UIElement element)
        {
            var scroller = element.FindParentOf<ScrollViewer>();
            if (scroller != null)
                scroller.EnsureVisible(element);
        }
    }
}
