/*
 * Walks up and down the element tree lazily with iterators. Children and Parent choose the visual
 * or the logical helper for each node. The public methods build a depth-first descent and an
 * upward ancestor chain from those two helpers. Nothing is read until the sequence is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Galroza.Util.Wpf.VisualTreeLinq
{
    /// <summary>
    ///     LINQ over the visual tree (the logical tree where an element is not a visual).
    /// </summary>
    public static class VisualTreeExtensions
    {
        public static IEnumerable<DependencyObject> Descendants(this DependencyObject element)
        {
            foreach (var child in Children(element))
            {
                yield return child;
                // The recursion gives a depth-first pre-order: a child is yielded before all of
                // its own descendants, and only then does the next sibling follow.
                foreach (var descendant in child.Descendants())
                {
                    yield return descendant;
                }
            }
        }

        public static IEnumerable<DependencyObject> DescendantsAndSelf(this DependencyObject element)
            => new[] { element }.Concat(element.Descendants());

        public static IEnumerable<DependencyObject> Ancestors(this DependencyObject element)
        {
            for (var parent = Parent(element); parent != null; parent = Parent(parent))
            {
                yield return parent;
            }
        }

        /// <summary>
        /// Keeps only the ancestors of type T, but still returns them typed as DependencyObject.
        /// </summary>
        public static IEnumerable<DependencyObject> Ancestors<T>(this DependencyObject element) => element.Ancestors().Where(a => a is T);

        private static IEnumerable<DependencyObject> Children(DependencyObject element)
        {
            if (element is Visual || element is Visual3D)
            {
                var count = VisualTreeHelper.GetChildrenCount(element);
                for (var i = 0; i < count; i++)
                {
                    yield return VisualTreeHelper.GetChild(element, i);
                }
            }
            else
            {
                foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
                {
                    yield return child;
                }
            }
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            if (element is Visual || element is Visual3D)
            {
                // A visual with no visual parent falls back to its logical parent, so the upward
                // walk does not stop there.
                return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
            }

            return LogicalTreeHelper.GetParent(element);
        }
    }
}
