/*
 * Extension helpers for walking WPF element trees. Upward lookups prefer the logical parent and
 * fall back to the visual parent. Downward lookups use logical children for FrameworkElement and
 * ContentElement and visual children for everything else. TryFindFromPoint combines a hit test
 * with the upward walk.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DatevClient.Frontend.Util
{
    public static class TreeHelper
    {
        /// <summary>
        /// Returns the nearest ancestor of type T, never child itself, by recursing one parent at a
        /// time until it finds a match or reaches a null parent. A null child gives null.
        /// </summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = GetParentObject(child);

            if (parentObject == null) return null;

            if (parentObject is T parent)
            {
                return parent;
            }
            else
            {
                return TryFindParent<T>(parentObject);
            }
        }

        public static DependencyObject GetParentObject(this DependencyObject child)
        {
            if (child == null) return null;

            // Content elements are answered from ContentOperations or from the logical Parent and
            // never reach VisualTreeHelper.GetParent, which accepts only Visual and Visual3D
            // objects.
            if (child is ContentElement contentElement)
            {
                DependencyObject parent = ContentOperations.GetParent(contentElement);

                if (parent != null) return parent;

                return contentElement is FrameworkContentElement fce ? fce.Parent : null;
            }

            if (child is FrameworkElement frameworkElement)
            {
                DependencyObject parent = frameworkElement.Parent;

                if (parent != null) return parent;
            }

            // Reached for FrameworkElements without a logical parent, such as template parts, and
            // for other visuals.
            return VisualTreeHelper.GetParent(child);
        }

        /// <summary>
        /// Lazily yields every descendant of type T in depth-first pre-order. It keeps descending
        /// below matches, so a nested match is returned after the match that contains it.
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(this DependencyObject source) where T : DependencyObject
        {
            if (source != null)
            {
                var children = GetChildObjects(source);
                foreach (DependencyObject child in children)
                {
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T descendant in FindChildren<T>(child))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        public static IEnumerable<DependencyObject> GetChildObjects(this DependencyObject parent)
        {
            if (parent == null) yield break;

            switch (parent)
            {
                case ContentElement _:
                case FrameworkElement _:
                {
                    // Logical children may be plain objects such as strings, hence the
                    // DependencyObject filter.
                    foreach (object obj in LogicalTreeHelper.GetChildren(parent))
                    {
                        if (obj is DependencyObject)
                            yield return (DependencyObject)obj;
                    }

                    break;
                }
                default:
                {
                    int count = VisualTreeHelper.GetChildrenCount(parent);
                    for (int i = 0; i < count; i++)
                        yield return VisualTreeHelper.GetChild(parent, i);
                    
                    break;
                }
            }
        }

        /// <summary>
        /// Hit-tests point in the coordinate space of reference. It returns the hit element itself
        /// if it is a T, otherwise its nearest T ancestor, or null when nothing is hit.
        /// </summary>
        public static T TryFindFromPoint<T>(UIElement reference, Point point) where T : DependencyObject
        {
            DependencyObject element = reference.InputHitTest(point) as DependencyObject;
            if (element == null) return null;

            if (element is T)
                return (T)element;
            else 
                return TryFindParent<T>(element);
        }
    }
}
