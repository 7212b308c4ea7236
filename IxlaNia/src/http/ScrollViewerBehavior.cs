/*
 * An attached double property that WPF can animate. Each change scrolls the ScrollViewer it is
 * attached to.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxlaNia.http
{
    /// <summary>
    /// ScrollViewer.HorizontalOffset is read-only; this attached property can be animated and
    /// scrolls its ScrollViewer to the value.
    /// </summary>
    public class ScrollViewerBehavior
    {
        /// <summary>
        /// The default is 0.0. The callback runs only when the value changes, so setting the same
        /// offset twice scrolls once.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty = DependencyProperty.RegisterAttached(
            "HorizontalOffset", typeof(double), typeof(ScrollViewerBehavior), new UIPropertyMetadata(0.0, OnHorizontalOffsetChanged));

        public static void SetHorizontalOffset(FrameworkElement target, double value)
        {
            target.SetValue(HorizontalOffsetProperty, value);
        }

        public static double GetHorizontalOffset(FrameworkElement target)
        {
            return (double)target.GetValue(HorizontalOffsetProperty);
        }

        /// <summary>
        /// On an element that is not a ScrollViewer the value is stored but nothing scrolls.
        /// </summary>
        private static void OnHorizontalOffsetChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            (target as ScrollViewer)?.ScrollToHorizontalOffset((double)e.NewValue);
        }
    }
}
