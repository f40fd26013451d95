/*
 * Declares two attached WPF properties that any element can carry: a corner radius that defaults
 * to 11 on every corner, and a motion switch that defaults to true and flows down the element
 * tree.
 */
using System.Windows;

namespace FensaRio.Windows;

public static class ButtonShape
{
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius",
            typeof(CornerRadius),
            typeof(ButtonShape),
            new PropertyMetadata(new CornerRadius(11)));

    /// <summary>
    /// Because the value inherits, setting it to false on a window or panel turns it off for every
    /// descendant that has no value of its own.
    /// </summary>
    public static readonly DependencyProperty MotionEnabledProperty =
        DependencyProperty.RegisterAttached(
            "MotionEnabled",
            typeof(bool),
            typeof(ButtonShape),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

    public static CornerRadius GetRadius(DependencyObject element) =>
        (CornerRadius)element.GetValue(RadiusProperty);

    public static void SetRadius(DependencyObject element, CornerRadius value) =>
        element.SetValue(RadiusProperty, value);

    public static bool GetMotionEnabled(DependencyObject element) =>
        (bool)element.GetValue(MotionEnabledProperty);

    public static void SetMotionEnabled(DependencyObject element, bool value) =>
        element.SetValue(MotionEnabledProperty, value);
}
