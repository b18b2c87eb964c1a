/*
 * Declares two enums, with five command kinds and six dispositions for how a command is handled.
 */
namespace XRemote.Core;

public enum MstscCommandKind
{
    Connect,
    Edit,
    ListMonitors,
    Shadow,
    Help
}

public enum MstscCommandDisposition
{
    ParserAndProfile,
    ImportEditor,
    UiAction,
    NativeDelegation,
    ExplicitUnsupported,
    Help
}
