/*
 * Recursively walks the WPF visual tree depth-first and collects every descendant assignable to a
 * given type.
 */
namespace SimFlightPath
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    public static class DependencyObjectExtensions
    {
        /// <summary>
        /// Results come in pre-order, with each match placed before its own descendants, and the
        /// starting object is never included. Children of a match are still searched, so nested
        /// matches are all returned.
        /// </summary>
        public static List<T> GetVisualTreeObjects<T>(this DependencyObject obj) where T : DependencyObject
        {
            var children = new List<T>();
            int childCount = VisualTreeHelper.GetChildrenCount(obj);
            for (var i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null)
                {
                    if (child is T castedChild)
                    {
                        children.Add(castedChild);
                    }
                    // The recursion runs for every child, matching or not, so matches below
                    // non-matching containers are found too.
                    children.AddRange(child.GetVisualTreeObjects<T>());
                }
            }
            return children;
        }
    }
}
