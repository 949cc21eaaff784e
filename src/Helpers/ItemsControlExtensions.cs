/*
 * Visual-tree helpers for items controls: one walks up to the nearest ancestor of a given
 * items-control type, the other collects the item containers currently within an items control's
 * scrolling viewport. The viewport search assumes the control's first visual child is its
 * ScrollViewer and returns nothing otherwise. Containers are gathered as weak references, so
 * holding the list does not keep them alive.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obralio.PuTTY.Helpers
{
    internal static class ItemsControlExtensions 
    {
        public static T GetParentItemsControl<T>(DependencyObject element)
            where T : ItemsControl
        {
            // The search starts at the parent, so the element itself is never returned even if it
            // is a T; null is returned when no ancestor matches.
            var parent = VisualTreeHelper.GetParent(element);

            while (!(parent is T) && parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return (T)parent;
        }

        public static IList<System.WeakReference> GetItemsInViewPort(this ItemsControl list)
        {
            IList<System.WeakReference> items = new List<System.WeakReference>();
            GetItemsInViewPort(list, items);
            return items;
        }

        public static void GetItemsInViewPort(this ItemsControl list, IList<System.WeakReference> items)
        {
            // An items control without a template applied has no children, and the list stays
            // empty.
            if (VisualTreeHelper.GetChildrenCount(list) == 0)
                return;

            var scroller = VisualTreeHelper.GetChild(list, 0) as ScrollViewer;
            list.UpdateLayout();
            if (scroller == null)
                return;

            FrameworkElement container;
            var i = 0;
            // Containers lying wholly above the viewport, or not generated, are skipped until the
            // first one whose bottom is below the viewport top.
            while (i < list.Items.Count)
            {
                container = (FrameworkElement)list.ItemContainerGenerator.ContainerFromIndex(i);

                if (container != null)
                {
                    GeneralTransform itemTransform;
                    try
                    {
                        itemTransform = container.TransformToVisual(scroller);
                    }
                    catch (System.ArgumentException)
                    {
                        // container has not been positioned
                        return;
                    }
                    var itemBounds = new Rect(itemTransform.Transform(new Point()),
                    itemTransform.Transform(new Point(container.ActualWidth, container.ActualHeight)));

                    // Example: viewport 500 high, items 100 high, scrolled 250: item 2 spans -50
                    // to 50 and starts the run, items 3 to 7 have tops below 500 and are added,
                    // item 8 at 550 ends it.
                    if (itemBounds.Bottom > 0)
                    {
                        items.Add(new System.WeakReference(container));
                        // Once this inner loop ends the outer loop also stops, since i has reached
                        // the item count.
                        for (i++; i < list.Items.Count; i++)
                        {
                            container = (FrameworkElement)list.ItemContainerGenerator.ContainerFromIndex(i);
                            // A container not generated yet lies past the viewport.
                            if (container == null)
                                return;
                            try
                            {
                                itemTransform = container.TransformToVisual(scroller);
                            }
                            catch (System.ArgumentException)
                            {
                                // container has not been positioned
                                return;
                            }
                            itemBounds = new Rect(itemTransform.Transform(new Point()),
                                itemTransform.Transform(new Point(container.ActualWidth, container.ActualHeight)));
                            if (itemBounds.Top < scroller.ActualHeight) // is it visible in the viewport?
                            {
                                items.Add(new System.WeakReference(container));
                            }
                            else // we're past the viewport
                            {
                                // Returning on the first container past the bottom relies on
                                // containers being laid out in item order from top to bottom.
                                return;
                            }
                        }
                    }
                }
                i++;
            }
        }
    }
}
