using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AldeVio.Util
{
    public static class WPFHelpers
    {
        /// <summary>
        /// Applies the templates of the items control and of its ItemsPresenter, so the panel that
        /// hosts the item containers is generated, and returns that panel (null if there is none).
        /// </summary>
        public static Panel FindItemsHost(ItemsControl itemsControl)
        {
            itemsControl.ApplyTemplate();
            foreach (ItemsPresenter presenter in itemsControl.FindVisualChildren<ItemsPresenter>())
            {
                presenter.ApplyTemplate();
                if (VisualTreeHelper.GetChildrenCount(presenter) > 0)
                {
                    return VisualTreeHelper.GetChild(presenter, 0) as Panel;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest parent of type T, or null.
        /// </summary>
        public static T FindVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                T found = parent as T;
                if (found != null)
                {
                    return found;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Returns every visual descendant of type T, parents before their children.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T;
                if (found != null)
                {
                    yield return found;
                }
                foreach (T descendant in child.FindVisualChildren<T>())
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Returns every logical descendant of type T, parents before their children. Logical
        /// children that are not dependency objects (such as text) are skipped.
        /// </summary>
        public static IEnumerable<T> FindLogicalChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            foreach (object item in LogicalTreeHelper.GetChildren(parent))
            {
                DependencyObject child = item as DependencyObject;
                if (child == null)
                {
                    continue;
                }
                T found = child as T;
                if (found != null)
                {
                    yield return found;
                }
                foreach (T descendant in child.FindLogicalChildren<T>())
                {
                    yield return descendant;
                }
            }
        }
    }
}
