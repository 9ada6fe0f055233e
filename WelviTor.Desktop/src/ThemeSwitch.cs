using System.Windows.Automation;
using System.Windows.Controls;

namespace WelviTor.Desktop;

/// <summary>The Silver/Dark switch in the shell heading. It only asks; the window applies the mode and sets Mode.</summary>
public sealed class ThemeSwitch : Button
{
    private StudioThemeMode _mode;

    public ThemeSwitch()
    {
        AutomationProperties.SetAutomationId(this, "ThemeSwitch");
        // Asks for the opposite of the displayed mode. _mode changes only when the owner sets
        // Mode.
        Click += (_, _) => ModeRequested?.Invoke(_mode == StudioThemeMode.Dark ? StudioThemeMode.Silver : StudioThemeMode.Dark);
        // Going through the property fills Content, ToolTip and the automation name from the
        // start.
        Mode = StudioThemeMode.Silver;
    }

    public event Action<StudioThemeMode>? ModeRequested;

    public StudioThemeMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            Content = value == StudioThemeMode.Dark ? "Dark ◐" : "Silver ◑";
            ToolTip = "Theme: " + value + ". Choose to switch to " + (value == StudioThemeMode.Dark ? "Silver" : "Dark") + ".";
            // The automation name carries the current mode, for example "Theme Dark".
            AutomationProperties.SetName(this, "Theme " + value);
        }
    }
}
