/*
 * Seven actions for modifying or closing positions, selections, all, or slices.
 */
namespace WelviTor.Desktop;

public enum ExecutionPositionActionMode
{
    Modify,
    ModifySelected,
    Close,
    CloseSelected,
    CloseAll,
    CloseSlice,
    CloseSlices
}
