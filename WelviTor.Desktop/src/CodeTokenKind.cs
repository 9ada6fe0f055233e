/*
 * Lists six token kinds, from Comment through Type, as enum values zero to five.
 */
namespace WelviTor.Desktop;

public enum CodeTokenKind
{
    Comment,
    Directive,
    Keyword,
    Number,
    String,
    Type
}
