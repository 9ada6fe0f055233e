/*
 * Eight named values, Connection through Risk, numbered from zero.
 */
namespace WelviTor.Desktop;

public enum ExecutionWorkspacePage
{
    Connection,
    Strategy,
    Account,
    Orders,
    History,
    Journal,
    Log,
    Risk
}
