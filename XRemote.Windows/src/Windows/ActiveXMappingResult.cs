namespace XRemote.Windows;

/// <summary>
/// One property assignment on a named interface of the RDP ActiveX control.
/// </summary>
public sealed record ActiveXPropertyAssignment(string Interface, string Property, object Value);

/// <summary>
/// A session option that cannot be applied through the ActiveX control, with the
/// reason and, where known, the path of the setting it came from.
/// </summary>
public sealed record UnsupportedRdpSetting(RdpFeature Feature, string Reason, string? SettingPath = null);

/// <summary>
/// The result of mapping session options onto ActiveX properties.
/// </summary>
public sealed record ActiveXMappingResult(
    IReadOnlyList<ActiveXPropertyAssignment> Assignments,
    IReadOnlyList<UnsupportedRdpSetting> Unsupported,
    IReadOnlySet<string>? HandledOptionPaths = null)
{
    /// <summary>
    /// Any single unsupported setting blocks the connection, even when every other option maps.
    /// Assignments and HandledOptionPaths are not consulted, so an empty mapping with nothing
    /// unsupported still counts as connectable.
    /// </summary>
    public bool CanConnect => Unsupported.Count == 0;
}

/// <summary>
/// The outcome of binding options to the ActiveX control and connecting.
/// </summary>
public sealed record ActiveXSessionResult
{
    public ActiveXSessionResult(
        bool success,
        ActiveXSessionFailure failure = ActiveXSessionFailure.None,
        int? nativeError = null,
        ActiveXPropertyAssignment? propertyAssignment = null,
        string? failureReason = null) =>
        (Succeeded, Failure, NativeError, FailedAssignment, FailureReason) =
            (success, failure, nativeError, propertyAssignment, failureReason);

    public bool Succeeded { get; init; }
    public ActiveXSessionFailure Failure { get; init; }
    public int? NativeError { get; init; }
    public ActiveXPropertyAssignment? FailedAssignment { get; init; }
    public string? FailureReason { get; init; }

    /// <summary>
    /// One shared instance, with no failure kind, native error, assignment or reason set.
    /// </summary>
    public static ActiveXSessionResult Success { get; } = new(success: true);
}
