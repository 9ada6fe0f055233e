using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelviTor.Desktop;

/// <summary>
/// The track of the Studio scroll bar template: a thumb between two transparent page buttons whose
/// commands follow the orientation. Track binds its range to the templated ScrollBar itself.
/// </summary>
public sealed class StudioScrollTrack : Track
{
    public StudioScrollTrack()
    {
        Thumb = new Thumb { MinWidth = 6, MinHeight = 6 };
        DecreaseRepeatButton = new RepeatButton { Opacity = 0, Focusable = false };
        IncreaseRepeatButton = new RepeatButton { Opacity = 0, Focusable = false };
        UpdateCommands();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == OrientationProperty) UpdateCommands();
    }

    private void UpdateCommands()
    {
        var vertical = Orientation == Orientation.Vertical;
        IsDirectionReversed = vertical;
        DecreaseRepeatButton.Command = vertical ? ScrollBar.PageUpCommand : ScrollBar.PageLeftCommand;
        IncreaseRepeatButton.Command = vertical ? ScrollBar.PageDownCommand : ScrollBar.PageRightCommand;
    }
}
