namespace WelviTor.Desktop;

/// <summary>
/// The two themes the shell offers; ThemeSwitch flips between them.
/// </summary>
public enum StudioThemeMode
{
    Silver,
    Dark
}
