using System.Windows;
using System.Windows.Controls;

namespace WelviTor.Desktop;

/// <summary>The connection help shown while Saxo is the selected broker.</summary>
internal static class SaxoConnectionHelp
{
    /// <summary>
    /// The help text sits in a collapsed Expander, so it takes one header line until it is opened.
    /// </summary>
    public static FrameworkElement CreateHelp()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10),
            Text = "Saxo: choose Saxo sign-in (PKCE) with your native application's public AppKey and its registered loopback redirect, " +
                "or paste a session access token. Simulation connects to Saxo's simulation gateway; Live connects to the live gateway and " +
                "needs the Live acknowledgement and an active licence. Use the AccountKey and ClientKey Saxo reports for the account, not the AccountId or AppKey."
        };
        StudioTheme.Bind(text, TextBlock.ForegroundProperty, "Studio.Muted");
        IntegrationControls.Identify(text, "SaxoConnectionHelp");
        return new Expander { Header = "Saxo connection help", Content = text };
    }
}
