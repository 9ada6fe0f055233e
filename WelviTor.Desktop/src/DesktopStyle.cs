/*
 * Extension methods that forward to IntegrationControls and StudioTheme, then return the same
 * object so setup calls can be chained inside the expression that builds a control.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelviTor.Desktop;

/// <summary>Fluent helpers for controls built in code: automation identity, theme bindings and inline setup.</summary>
public static class DesktopStyle
{
    public static T Identify<T>(this T control, string id, string? name = null) where T : FrameworkElement
    {
        IntegrationControls.Identify(control, id, name);
        return control;
    }

    public static T Input<T>(this T control, string id, string? name = null) where T : Control
    {
        IntegrationControls.Input(control, id, name);
        return control;
    }

    public static T Bind<T>(this T control, DependencyProperty property, string resourceKey) where T : FrameworkElement
    {
        StudioTheme.Bind(control, property, resourceKey);
        return control;
    }

    /// <summary>
    /// Runs setup on the value and returns that same value, so configuration that has no property
    /// initializer still fits into a chain.
    /// </summary>
    public static T With<T>(this T value, Action<T> setup)
    {
        setup(value);
        return value;
    }

    /// <summary>
    /// The extra argument is passed straight to setup, letting the lambda receive state as a
    /// parameter instead of capturing it.
    /// </summary>
    public static T With<T, TArgument>(this T value, Action<T, TArgument> setup, TArgument argument)
    {
        setup(value, argument);
        return value;
    }
}
