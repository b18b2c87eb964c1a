namespace XRemote.Windows.Hosting;

/// <summary>
/// Window lifecycle and COM-control creation result.
/// </summary>
public sealed record ActiveXHostCreation(
    ActiveXSessionResult Result,
    IActiveXHostAdapter? Adapter = null);
