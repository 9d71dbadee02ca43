namespace Shrinkr;

/// <summary>The kind of message a dialog shows.</summary>
public enum DialogKind
{
    Info,
    Question,
    Warning,
    Error,
    Remove,
}
