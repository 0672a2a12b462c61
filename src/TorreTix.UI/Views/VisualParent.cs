using System.Windows;
using System.Windows.Media;

namespace TorreTix.UI.Views;

/// <summary>Visual-tree lookup shared by the views' click handlers.</summary>
internal static class VisualParent
{
    /// <summary>Walks up the visual tree to the first ancestor of type <typeparamref name="T"/>.</summary>
    public static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // Starts at the parent, so the child itself never matches; a root or unmatched chain gives
        // null.
        for (var parent = VisualTreeHelper.GetParent(child); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T match) return match;
        }
        return null;
    }
}
