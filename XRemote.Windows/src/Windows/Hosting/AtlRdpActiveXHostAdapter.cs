/*
 * Wraps a hosted RDP ActiveX control and its native window behind IActiveXHostAdapter, turning COM
 * and reflection failures into ActiveXSessionResult values instead of exceptions. The intended
 * order is Configure before Connect, because device, drive, camera and dynamic-resolution setup
 * refuse once _connected is set. Configure sends each assignment through Set, which routes it by
 * interface name to the control, a settings sub-object or a dedicated collection routine. Control
 * events enter through the sink built in the constructor and pass through PublishRdpEvent, which
 * tracks the login state and raises settings snapshots. Dispose detaches events, releases the COM
 * object and destroys the window, once.
 */
using System.Runtime.InteropServices;
using XRemote.Windows.Events;
using XRemote.Windows.Interop;
using XRemote.Generated.MSTSCLib;
using XRemote.Diagnostics;

namespace XRemote.Windows.Hosting;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class AtlRdpActiveXHostAdapter : IActiveXHostAdapter
{
    /// <summary>
    /// Native host window; zero after Dispose, and every window call checks for zero first.
    /// </summary>
    private nint _window;
    /// <summary>
    /// COM control reached through late-bound reflection or QueryInterface; set to null by Dispose.
    /// </summary>
    private object? _control;
    /// <summary>
    /// Event hookup that feeds control events into PublishRdpEvent and the other sink callbacks
    /// until Dispose.
    /// </summary>
    private ActiveXEventSubscription? _subscription;
    /// <summary>
    /// Server name taken from the last IMsRdpClient.Server assignment, read lazily by the event
    /// sink.
    /// </summary>
    private string? _serverIdentity;
    /// <summary>
    /// Int rather than bool so Dispose can flip it atomically with Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Set only after Connect returns without an exception; the pre-connect configuration paths
    /// refuse once it is true.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Set by SetDynamicResolution after IMsRdpClient9 proved reachable; SyncDisplaySettings does
    /// nothing without it.
    /// </summary>
    private bool _dynamicResolution;
    /// <summary>
    /// Limits the dynamic-resolution warning event to one per adapter instance.
    /// </summary>
    private bool _dynamicResolutionFailureReported;
    /// <summary>
    /// True between LoginCompleted and Disconnected events; display sync is only attempted while it
    /// is set.
    /// </summary>
    private bool _loggedIn;
    /// <summary>
    /// Smallest width or height, in pixels, that SyncDisplaySettings will push to the remote
    /// session.
    /// </summary>
    private const int MinimumRemoteDimension = 200;
    /// <summary>
    /// Flag for GetAncestor asking for the top-level root window.
    /// </summary>
    private const uint GaRoot = 2;
    /// <summary>
    /// Observable assignments from the last fully successful Configure, read back into each
    /// settings snapshot.
    /// </summary>
    private IReadOnlyList<ActiveXPropertyAssignment> _configured = [];

    public AtlRdpActiveXHostAdapter(nint window, object control)
    {
        // The sink below captures this instance through its delegates, so the fields it reads are
        // set before subscribing.
        _window = window;
        _control = control;
        var sink = new ActiveXEventSink(
            PublishRdpEvent,
            ReadExtendedDisconnectReason,
            null,
            serverIdentity: () => _serverIdentity,
            received: value => VirtualChannelDataReceived?.Invoke(this, value));
        // Events can start arriving as soon as Attach returns, which is why this is the last step
        // of the constructor.
        _subscription = ActiveXEventSubscription.Attach(control, sink);
    }

    public event EventHandler<WindowsRdpEvent>? RdpEvent;
    public event EventHandler<WindowsVirtualChannelMessage>? VirtualChannelDataReceived;
    public event EventHandler<AppliedSettingsSnapshot>? AppliedSettingsObserved;
    public nint NativeHandle => _window;

    /// <summary>
    /// Applies assignments in order and stops at the first failure; assignments already applied
    /// stay on the control because nothing is rolled back.
    /// </summary>
    public ActiveXSessionResult Configure(IReadOnlyList<ActiveXPropertyAssignment> assignments)
    {
        // A full-screen request first sets the connection bar text, so that a failure there is
        // reported before any listed assignment is applied.
        if (assignments.Any(item => item.Interface == "IMsRdpClient" && item.Property == "FullScreen" &&
            item.Value is true))
        {
            // Synthetic assignment used only to describe this step in a failure result; it is
            // never passed to Set.
            var barItem = new ActiveXPropertyAssignment("IMsRdpClientNonScriptable3", "ConnectionBarText",
                "xRemote");
            try
            {
                _control!.GetType().InvokeMember(
                    "ConnectionBarText",
                    System.Reflection.BindingFlags.SetProperty,
                    null, _control, ["xRemote"]);
            }
            catch (System.Reflection.TargetInvocationException exception) when (
                exception.InnerException is COMException com)
            {
                // A COM error raised inside the late-bound call arrives wrapped in
                // TargetInvocationException and is unwrapped here, so it gets the same HRESULT
                // mapping as a direct COMException.
                return Failure(barItem, com);
            }
            catch (COMException exception)
            {
                return Failure(barItem, exception);
            }
            catch (MissingMemberException)
            {
                return new ActiveXSessionResult(false,
                    ActiveXSessionFailure.PropertyInterfaceUnavailable, propertyAssignment: barItem);
            }
        }
        foreach (var item in assignments)
        {
            try
            {
                // Set may throw from several layers; each catch below turns one exception type
                // into a failure kind that carries the offending assignment.
                Set(item);
            }
            catch (ActiveXRuntimeCapabilityException exception)
            {
                // Thrown by the drive, device and dynamic-resolution paths, and it already carries
                // the native code to report.
                return new ActiveXSessionResult(false, ActiveXSessionFailure.PropertyInterfaceUnavailable,
                    exception.HResultCode, item, exception.Message);
            }
            catch (System.Reflection.TargetInvocationException exception) when (
                exception.InnerException is COMException com)
            {
                return Failure(item, com);
            }
            catch (COMException exception)
            {
                return Failure(item, exception);
            }
            catch (MissingMemberException)
            {
                return new ActiveXSessionResult(false, ActiveXSessionFailure.PropertyNotFound,
                    propertyAssignment: item);
            }
            catch (InvalidCastException)
            {
                return new ActiveXSessionResult(false, ActiveXSessionFailure.PropertyValueRejected,
                    propertyAssignment: item);
            }
            catch (ArgumentException)
            {
                // Set raises ArgumentException for any property containing Password, so such
                // assignments end up here as rejected values.
                return new ActiveXSessionResult(false, ActiveXSessionFailure.PropertyValueRejected,
                    propertyAssignment: item);
            }
        }
        // Updated only when every assignment succeeded, so a failed Configure leaves the previous
        // observable set and raises no snapshot.
        _configured = assignments.Where(IsObservable).ToArray();
        AppliedSettingsObserved?.Invoke(
            this, Capture(AppliedSettingsStage.PreConnect));
        return ActiveXSessionResult.Success;
    }

    /// <summary>
    /// Starts the connection through a late-bound Connect call; _connected is set only after the
    /// call returns.
    /// </summary>
    public ActiveXSessionResult Connect()
    {
        try
        {
            _control!.GetType().InvokeMember("Connect",
                System.Reflection.BindingFlags.InvokeMethod,
                null, _control, null);
            _connected = true;
            return ActiveXSessionResult.Success;
        }
        catch (System.Reflection.TargetInvocationException exception) when (
            exception.InnerException is COMException com)
        {
            // Carries the unwrapped COM HRESULT so callers see the control's own code; exceptions
            // of other types propagate.
            return new ActiveXSessionResult(false, ActiveXSessionFailure.ConnectFailed,
                com.HResult);
        }
        catch (COMException exception)
        {
            return new ActiveXSessionResult(false, ActiveXSessionFailure.ConnectFailed,
                exception.HResult);
        }
    }

    /// <summary>
    /// Every control event passes through here; login state is updated before subscribers hear
    /// about it.
    /// </summary>
    private void PublishRdpEvent(WindowsRdpEvent value)
    {
        if (value.Kind == WindowsRdpEventKind.LoginCompleted)
        {
            _loggedIn = true;
            // The post-login snapshot is raised before the LoginCompleted event itself is
            // forwarded to RdpEvent subscribers.
            AppliedSettingsObserved?.Invoke(
                this, Capture(AppliedSettingsStage.PostLogin));
        }
        else if (value.Kind == WindowsRdpEventKind.Disconnected)
        {
            _loggedIn = false;
        }
        RdpEvent?.Invoke(this, value);
    }

    /// <summary>
    /// Builds one observation per remembered assignment through ReadApplied; with no observable
    /// assignments the snapshot is empty.
    /// </summary>
    private AppliedSettingsSnapshot Capture(AppliedSettingsStage stage) =>
        new(stage, _configured.Select(ReadApplied).ToArray());

    /// <summary>
    /// Labels a read-back value Match or Different using the lenient comparison in Equivalent.
    /// </summary>
    private static AppliedSettingObservation Observe(
        string path, object expected, object? actual) =>
        new(path,
            Equivalent(expected, actual)
                ? AppliedSettingState.Match
                : AppliedSettingState.Different);

    /// <summary>
    /// Compares an expected setting with the control's read-back value across the type changes COM
    /// applies; a null read-back never matches.
    /// </summary>
    private static bool Equivalent(object expected, object? actual)
    {
        if (actual is null) return false;
        if (expected.Equals(actual)) return true;
        // Booleans may come back as integers, so any nonzero value counts as true: expected true
        // with a short of -1 matches, expected false with an int of 0 matches.
        if (expected is bool wanted)
        {
            return actual switch
            {
                bool value => value == wanted,
                short value => (value != 0) == wanted,
                int value => (value != 0) == wanted,
                _ => false
            };
        }
        // Numbers of different CLR types are compared as decimals, so an expected int 1 matches a
        // returned long 1 even though Equals is false.
        if (expected is IConvertible && actual is IConvertible)
        {
            try
            {
                return Convert.ToDecimal(expected) == Convert.ToDecimal(actual);
            }
            catch (Exception exception) when (exception is FormatException or InvalidCastException
                or OverflowException)
            {
                // Values that cannot be converted, such as the string "abc", count as different
                // rather than throwing.
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Decides which assignments are read back into snapshots; server, account, path, program and
    /// channel values are excluded by exact property name.
    /// </summary>
    internal static bool IsObservable(ActiveXPropertyAssignment item)
    {
        if (item.Property.Contains("Password", StringComparison.OrdinalIgnoreCase))
        {
            // Password-like native confirmations are hidden from observation.
            return false;
        }
        return item.Property is not ("Server" or "Domain" or "UserName" or "KDCProxyName" or
            "StartProgram" or "GatewayHostname" or "GatewayUsername" or "WorkDir" or
            "RemoteApplicationProgram" or "RemoteApplicationName" or "RemoteApplicationArgs" or
            "CreateVirtualChannels");
    }

    /// <summary>
    /// Best effort: COM failures from Disconnect are swallowed, and a disposed adapter does
    /// nothing.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            _control?.GetType().InvokeMember("Disconnect",
                System.Reflection.BindingFlags.InvokeMethod,
                null, _control, null);
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Places the host window at the parent's origin and clamps both sides to at least one pixel,
    /// so 0 by -5 becomes 1 by 1.
    /// </summary>
    public void Resize(int pixelWidth, int pixelHeight)
    {
        if (_window == 0) return;
        NativeMethods.MoveWindow(_window, 0, 0, Math.Max(1, pixelWidth), Math.Max(1, pixelHeight), bRepaint: true);
    }

    /// <summary>
    /// Pushes the current window size to the remote session, and only when every precondition below
    /// holds.
    /// </summary>
    public DisplaySyncOutcome SyncDisplaySettings(
        int pixelWidth,
        int pixelHeight,
        bool reportFailure)
    {
        // All four must hold: connected, logged in, dynamic resolution enabled, and the control
        // still alive.
        if (!_connected || !_loggedIn || !_dynamicResolution || _control is null)
        {
            return DisplaySyncOutcome.NotApplicable;
        }

        // Both sides must reach the minimum; 1920 by 150 is skipped because the height is below
        // 200.
        if (pixelWidth < MinimumRemoteDimension || pixelHeight < MinimumRemoteDimension)
        {
            return DisplaySyncOutcome.NotApplicable;
        }

        if (_window != 0)
        {
            // A minimized top-level window reports a size that should not reach the session, so
            // syncing is skipped while the root is iconic.
            var root = NativeMethods.GetAncestor(_window, GaRoot);
            if (root != 0 && NativeMethods.IsIconic(root))
            {
                return DisplaySyncOutcome.NotApplicable;
            }
        }

        try
        {
            var client = QueryInterface<IMsRdpClient9>(typeof(IMsRdpClient9).GUID.ToString("D"));
            try
            {
                client.SyncSessionDisplaySettings();
            }
            finally
            {
                // Keeps the COM wrapper reachable until the native call has returned.
                GC.KeepAlive(client);
            }
            return DisplaySyncOutcome.Synced;
        }
        catch (COMException exception)
        {
            // The warning is raised once at most, and only when the caller asks for it; the
            // outcome is Rejected either way.
            if (reportFailure && !_dynamicResolutionFailureReported)
            {
                _dynamicResolutionFailureReported = true;
                RdpEvent?.Invoke(this, new WindowsRdpEvent
                {
                    Kind = WindowsRdpEventKind.Warning,
                    UserMessage = "동적 해상도: 서버 또는 설치된 RDP ActiveX가 DPI/창 크기 동기화를 지원하지 않습니다.",
                    DiagnosticCode = exception.HResult
                });
            }
            return DisplaySyncOutcome.Rejected;
        }
    }

    /// <summary>
    /// Only changes state before Connect; once connected it returns a failure without touching the
    /// flag.
    /// </summary>
    public ActiveXSessionResult SetDynamicResolution(bool enabled)
    {
        if (_connected)
        {
            return new ActiveXSessionResult(false,
                ActiveXSessionFailure.PropertyAssignmentFailed, unchecked((int)0x8000FFFFu),
                propertyAssignment: null);
        }
        if (!enabled)
        {
            // Disabling needs no capability check, so it always succeeds before connection.
            _dynamicResolution = false;
            return ActiveXSessionResult.Success;
        }

        try
        {
            // Querying IMsRdpClient9 checks that the installed control supports session display
            // sync; the interface itself is not kept.
            GC.KeepAlive(QueryInterface<IMsRdpClient9>(typeof(IMsRdpClient9).GUID.ToString("D")));
            _dynamicResolution = true;
            return ActiveXSessionResult.Success;
        }
        catch (COMException exception)
        {
            return new ActiveXSessionResult(false,
                ActiveXSessionFailure.PropertyInterfaceUnavailable, exception.HResult);
        }
    }

    public void Focus()
    {
        if (_window != 0) NativeMethods.SetFocus(_window);
    }

    /// <summary>
    /// Passes the password as bytes through native interop, so the secret never becomes a
    /// late-bound string property.
    /// </summary>
    public ActiveXSessionResult SetAutoLogonPassword(ITransientSecret secret)
    {
        ArgumentNullException.ThrowIfNull(secret);

        if (_control is null)
        {
            return new ActiveXSessionResult(
                success: false,
                failure: ActiveXSessionFailure.LocalApiFailure);
        }

        // Raw pointers that the finally block releases; zero means there is nothing to release.
        var releaseUnknown = nint.Zero;
        var releasePassword = nint.Zero;

        try
        {
            ActiveXSessionResult outcome = ActiveXSessionResult.Success;

            var controlUnknown = Marshal.GetIUnknownForObject(_control);
            releaseUnknown = controlUnknown;

            var passwordIid = Guid.Parse(
                "C1E6743A-41C1-4A74-832A-0DD06C1C7A0E");

            // QueryInterface adds a reference to the returned pointer, which is why it is released
            // separately from the control's IUnknown.
            var queryResult = Marshal.QueryInterface(
                controlUnknown,
                in passwordIid,
                out var passwordPointer);

            if (queryResult < 0 || passwordPointer == 0)
            {
                return new ActiveXSessionResult(
                    success: false,
                    failure: ActiveXSessionFailure.PropertyInterfaceUnavailable,
                    nativeError: queryResult);
            }

            releasePassword = passwordPointer;

            // The bytes are only used inside this callback, so the outcome is carried out of it
            // through the captured local.
            secret.UseBytes(bytes =>
            {
                var setPasswordResult = NativeMethods.PutClearTextPassword(
                    passwordPointer,
                    bytes);

                if (setPasswordResult != 0)
                {
                    // The reported assignment carries an empty value, so the failure result holds
                    // no password data.
                    outcome = new ActiveXSessionResult(
                        success: false,
                        failure: ActiveXSessionFailure.PropertyAssignmentFailed,
                        nativeError: setPasswordResult,
                        propertyAssignment: new ActiveXPropertyAssignment(
                            "IMsRdpClientNonScriptable2",
                            "put_ClearTextPassword", string.Empty));
                }
            });

            return outcome;
        }
        finally
        {
            // Releases the interface pointer before the IUnknown it came from; each release runs
            // even when an early return or exception occurs.
            if (releasePassword != 0)
            {
                Marshal.Release(releasePassword);
            }

            if (releaseUnknown != 0)
            {
                Marshal.Release(releaseUnknown);
            }
        }
    }

    /// <summary>
    /// Sets the connection bar text before toggling full screen, matching the pre-step in
    /// Configure.
    /// </summary>
    public ActiveXSessionResult SetFullScreen(bool enabled)
    {
        if (_control is null)
        {
            return new ActiveXSessionResult(false, ActiveXSessionFailure.LocalApiFailure);
        }
        try
        {
            _control.GetType().InvokeMember(
                "ConnectionBarText",
                System.Reflection.BindingFlags.SetProperty,
                null, _control, ["xRemote"]);
            _control.GetType().InvokeMember(
                "FullScreen",
                System.Reflection.BindingFlags.SetProperty,
                null, _control, [enabled]);
            return ActiveXSessionResult.Success;
        }
        catch (Exception exception) when (exception is COMException or MissingMemberException
            or System.Reflection.TargetInvocationException)
        {
            // Every caught failure maps to the same kind and carries no HRESULT.
            return new ActiveXSessionResult(false, ActiveXSessionFailure.PropertyInterfaceUnavailable);
        }
    }

    /// <summary>
    /// Validates the channel name and payload length before any COM call; a null payload is
    /// rejected here rather than passed to the control.
    /// </summary>
    public ActiveXSessionResult SendOnVirtualChannel(string channelName, string data)
    {
        if (!StaticVirtualChannelContract.IsValidName(channelName) || data is null ||
            data.Length > StaticVirtualChannelContract.MaximumPayloadLength)
        {
            return new ActiveXSessionResult(false, ActiveXSessionFailure.PropertyValueRejected);
        }
        try
        {
            _control!.GetType().InvokeMember("SendOnVirtualChannel",
                System.Reflection.BindingFlags.InvokeMethod, null, _control, [channelName, data]);
            return ActiveXSessionResult.Success;
        }
        catch (System.Reflection.TargetInvocationException exception) when (
            exception.InnerException is COMException com)
        {
            // Send errors from the control reuse the ConnectFailed kind with the control's
            // HRESULT.
            return new ActiveXSessionResult(false, ActiveXSessionFailure.ConnectFailed, com.HResult);
        }
        catch (COMException exception)
        {
            return new ActiveXSessionResult(false, ActiveXSessionFailure.ConnectFailed, exception.HResult);
        }
        catch (MissingMemberException)
        {
            return new ActiveXSessionResult(false, ActiveXSessionFailure.PropertyInterfaceUnavailable);
        }
    }

    /// <summary>
    /// Launches a program in an established remote-program session; needs a prior successful
    /// Connect and a request that reports itself valid.
    /// </summary>
    public ActiveXSessionResult StartRemoteProgram(
        RemoteProgramLaunchRequest request)
    {
        if (!_connected || !request.IsValid)
        {
            return new ActiveXSessionResult(
                false,
                ActiveXSessionFailure.PropertyValueRejected);
        }

        object? remoteProgramObject = null;
        try
        {
            // Prefer the RemoteProgram2 interface. Fall back to
            // the standard interface for older RDP controls.
            remoteProgramObject = Get(["RemoteProgram2", "RemoteProgram"]);
            // A sub-object that does not implement ITSRemoteProgram surfaces as
            // InvalidCastException, reported as an unavailable interface.
            var remoteProgram = (ITSRemoteProgram)remoteProgramObject;
            // The session must already be in remote-program mode; otherwise the request is
            // rejected without calling the server.
            if (!remoteProgram.RemoteProgramMode)
            {
                return new ActiveXSessionResult(
                    false,
                    ActiveXSessionFailure.PropertyValueRejected);
            }

            remoteProgram.ServerStartProgram(
                request.ExecutablePath,
                request.FilePath,
                request.WorkingDirectory,
                false,
                request.Arguments,
                false);
            return ActiveXSessionResult.Success;
        }
        catch (System.Reflection.TargetInvocationException exception)
            when (exception.InnerException is COMException com)
        {
            return new ActiveXSessionResult(
                false, ActiveXSessionFailure.ConnectFailed, com.HResult);
        }
        catch (COMException exception)
        {
            return new ActiveXSessionResult(
                false, ActiveXSessionFailure.ConnectFailed, exception.HResult);
        }
        catch (InvalidCastException)
        {
            return new ActiveXSessionResult(
                false, ActiveXSessionFailure.PropertyInterfaceUnavailable);
        }
        catch (MissingMemberException)
        {
            return new ActiveXSessionResult(
                false, ActiveXSessionFailure.PropertyInterfaceUnavailable);
        }
        finally
        {
            // Releases the sub-object on every path, including the early return for a
            // non-remote-program session.
            if (remoteProgramObject is not null && Marshal.IsComObject(remoteProgramObject))
            {
                Marshal.FinalReleaseComObject(remoteProgramObject);
            }
        }
    }

    /// <summary>
    /// Asks the control whether the session may close now or whether the caller must wait for
    /// events.
    /// </summary>
    public ActiveXCloseRequestStatus RequestGracefulClose()
    {
        if (_control is null)
        {
            return ActiveXCloseRequestStatus.Failed;
        }

        try
        {
            var client = (IMsRdpClient)_control;
            // RequestClose answers CanProceed (zero) or WaitForEvents, when the request was sent and
            // the control raises its confirm-close event; a control without IMsRdpClient is
            // Unsupported.
            return client.RequestClose() switch
            {
                ControlCloseStatus.controlCloseCanProceed => ActiveXCloseRequestStatus.CanProceed,
                ControlCloseStatus.controlCloseWaitForEvents => ActiveXCloseRequestStatus.WaitForEvents,
                _ => ActiveXCloseRequestStatus.Failed,
            };
        }
        catch (COMException)
        {
            return ActiveXCloseRequestStatus.Failed;
        }
        catch (InvalidCastException)
        {
            return ActiveXCloseRequestStatus.Unsupported;
        }
    }

    /// <summary>
    /// Routes one assignment by interface name: the dedicated routines first, then a generic
    /// property set on the control or a settings sub-object.
    /// </summary>
    private void Set(ActiveXPropertyAssignment item)
    {
        // Passwords are refused here so they can only travel through SetAutoLogonPassword.
        if (item.Property.Contains("Password", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Password properties are forbidden at the generic COM assignment boundary.");
        }
        // The server name is recorded before the assignment is tried, so it is kept even if the
        // later property set fails.
        if (item.Interface == "IMsRdpClient" && item.Property == "Server" &&
            item.Value is string server)
        {
            _serverIdentity = server;
        }
        if (item.Interface == "IMsRdpClientNonScriptable")
        {
            SetNonScriptable(item);
            return;
        }
        if (item.Interface == "IMsRdpExtendedSettings")
        {
            SetExtended(item);
            return;
        }
        if (item.Interface == "IMsTscAxMethod")
        {
            // Here Property names a control method and Value is its single argument.
            _control!.GetType().InvokeMember(item.Property,
                System.Reflection.BindingFlags.InvokeMethod, null, _control, [item.Value]);
            return;
        }
        if (item.Interface == "IMsRdpCameraRedirConfigCollection")
        {
            ConfigureCameras(item);
            return;
        }
        if (item.Interface == "IMsRdpDriveCollection")
        {
            ConfigureDrives(item);
            return;
        }
        if (item.Interface == "IMsRdpDeviceCollection")
        {
            ConfigureDevices(item);
            return;
        }
        if (item.Interface == "IMsRdpClient9Method")
        {
            // Only a boolean value is accepted; anything else becomes a rejected value in
            // Configure.
            if (item.Value is not bool enabled) throw new InvalidCastException();
            var result = SetDynamicResolution(enabled);
            if (!result.Succeeded)
            {
                // Turns the failure into a capability exception, falling back to a fixed HRESULT
                // when the result carries none.
                throw RuntimeUnavailable(
                    "동적 해상도(IMsRdpClient9.SyncSessionDisplaySettings)",
                    result.NativeError ?? unchecked((int)0x80004002u));
            }
            return;
        }
        // Settings interfaces are reached through control properties whose names come from
        // RdpComInterfaceCatalog; an unknown interface name becomes PropertyNotFound in Configure.
        object target = item.Interface switch
        {
            "IMsRdpClient" => _control!,
            "IMsRdpClientAdvancedSettings" => Get(
                RdpComInterfaceCatalog.AdvancedSettingsProperties),
            "IMsRdpClientSecuredSettings" => Get(
                RdpComInterfaceCatalog.SecuredSettingsProperties),
            "IMsRdpClientTransportSettings" => Get(
                RdpComInterfaceCatalog.TransportSettingsProperties),
            "ITSRemoteProgram" => Get(["RemoteProgram2", "RemoteProgram"]),
            _ => throw new MissingMemberException(item.Interface)
        };
        try
        {
            target.GetType().InvokeMember(item.Property,
                System.Reflection.BindingFlags.SetProperty, null, target, [item.Value]);
        }
        finally
        {
            // Sub-objects are released after each assignment, so the next one fetches a fresh
            // object; the control itself is never released here.
            if (target != _control && Marshal.IsComObject(target))
            {
                Marshal.FinalReleaseComObject(target);
            }
        }
    }

    /// <summary>
    /// Applies a camera redirection request to the control's camera collection, before connection
    /// only.
    /// </summary>
    private void ConfigureCameras(ActiveXPropertyAssignment item)
    {
        if (_connected)
            throw new COMException("Camera redirection configuration is pre-connect only.",
                unchecked((int)0x8000FFFFu));
        // Requests with more than 64 cameras, an undefined quality value or a value of the wrong
        // type are rejected as bad values.
        if (item.Value is not CameraRedirectionRequest request ||
            request.SelectedCameras.Count > 64 ||
            !Enum.IsDefined(request.EncodingQuality))
        {
            throw new InvalidCastException();
        }
        var selectedCameras = request.SelectedCameras.ToArray();
        IReadOnlyList<CameraRedirectionOperation> operations;
        try
        {
            // The plan turns the selection into ordered operations; an ArgumentException from it
            // is re-thrown as a cast failure, so Configure reports a rejected value.
            operations = CameraRedirectionPlan.Create(selectedCameras);
        }
        catch (ArgumentException)
        {
            throw new InvalidCastException();
        }

        var nonScriptable = QueryInterface<IMsRdpClientNonScriptable7>(
            typeof(IMsRdpClientNonScriptable7).GUID.ToString("D"));
        IMsRdpCameraRedirConfigCollection? collection = null;
        try
        {
            collection = nonScriptable.CameraRedirConfigCollection;
            // The rescan runs before any operation so lookups see the cameras present now.
            collection.Rescan();
            collection.EncodeVideo = request.EncodeVideo;
            collection.EncodingQuality = (CameraRedirEncodingQuality)request.EncodingQuality;

            foreach (var operation in operations)
            {
                if (operation.Kind == CameraRedirectionOperationKind.ClearCollection)
                {
                    // Clearing turns off the default and un-redirects each listed camera,
                    // releasing each item wrapper as it goes.
                    collection.RedirectByDefault = false;
                    for (uint index = 0; index < collection.Count; index++)
                    {
                        var listed = collection[index];
                        try { listed.Redirected = false; }
                        finally { if (Marshal.IsComObject(listed)) Marshal.FinalReleaseComObject(listed); }
                    }
                    continue;
                }
                if (operation.Kind == CameraRedirectionOperationKind.RedirectAll)
                {
                    collection.RedirectByDefault = true;
                    continue;
                }

                IMsRdpCameraRedirConfig? camera = null;
                try
                {
                    // Instance operations look up by instance ID; the other kinds reaching this
                    // point are treated as symbolic links.
                    camera = operation.Kind == CameraRedirectionOperationKind.RedirectInstance
                        ? collection.get_ByInstanceId(operation.Value)
                        : collection.get_BySymbolicLink(operation.Value);
                    if (camera is null)
                    {
                        // A symbolic link that is not listed yet is added as redirected, while a
                        // missing instance ID is an error.
                        if (operation.Kind == CameraRedirectionOperationKind.RedirectSymbolicLink)
                        {
                            collection.AddConfig(operation.Value, true);
                            continue;
                        }
                        throw new COMException(
                            "Requested camera instance is not present.",
                            unchecked((int)0x80070490u));
                    }
                    camera.Redirected = true;
                }
                catch (COMException) when (operation.Kind == CameraRedirectionOperationKind.RedirectSymbolicLink)
                {
                    // A COM error during a symbolic-link lookup also falls back to adding that
                    // link as a redirected entry.
                    collection.AddConfig(operation.Value, true);
                }
                finally
                {
                    if (camera is not null && Marshal.IsComObject(camera))
                        Marshal.FinalReleaseComObject(camera);
                }
            }
        }
        finally
        {
            if (collection is not null && Marshal.IsComObject(collection))
                Marshal.FinalReleaseComObject(collection);
            // Keeps the interface wrapper alive until the collection has been released.
            GC.KeepAlive(nonScriptable);
        }
    }

    /// <summary>
    /// Selects local drives for redirection before connection; the stage label records which step
    /// was running, for the error text.
    /// </summary>
    private void ConfigureDrives(ActiveXPropertyAssignment item)
    {
        string stage = "요청 검증";
        try
        {
            if (_connected)
            {
                throw new COMException(
                    "Drive redirection configuration is pre-connect only.",
                    unchecked((int)0x8000FFFFu));
            }
            // At most 26 drive entries are accepted, one per drive letter.
            if (item.Value is not DriveRedirectionSelection request ||
                request.SelectedDrives.Count > 26)
            {
                throw new InvalidCastException();
            }
            stage = "드라이브 선택 정규화";
            // Entries are normalized before de-duplication, so "c" and "C:\" both become "C:\";
            // two such entries give a set of one against a count of two and are rejected.
            var requestedDrives = request.SelectedDrives.Select(NormalizeDriveRoot)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (requestedDrives.Count != request.SelectedDrives.Count)
            {
                throw new InvalidCastException();
            }
            var redirectedDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            stage = "IMsRdpClientNonScriptable3 QueryInterface";
            var nonScriptable = QueryInterface<IMsRdpClientNonScriptable3>(
                typeof(IMsRdpClientNonScriptable3).GUID.ToString("D"));
            IMsRdpDriveCollection? collection = null;
            try
            {
                stage = "RedirectDynamicDrives 설정";
                nonScriptable.RedirectDynamicDrives = request.DynamicDrives;
                stage = "DriveCollection 획득";
                collection = nonScriptable.DriveCollection;
                stage = "DriveCollection 재검색";
                collection.RescanDrives(request.DynamicDrives);
                for (uint index = 0; index < collection.DriveCount; index++)
                {
                    stage = "DriveByIndex 조회";
                    var drive = collection[index];
                    try
                    {
                        stage = "드라이브 이름 해석";
                        var driveRoot = NormalizeDriveRoot(drive.Name);
                        // With AllCurrentDrives every listed drive is redirected, and every drive
                        // that is not selected is explicitly switched off.
                        var selected = request.AllCurrentDrives ||
                            requestedDrives.Contains(driveRoot);
                        stage = "드라이브 선택 적용";
                        drive.RedirectionState = selected;
                        if (selected && requestedDrives.Contains(driveRoot))
                        {
                            // Only explicitly requested drives are tracked, so the check after the
                            // loop ignores drives picked up through AllCurrentDrives.
                            redirectedDrives.Add(driveRoot);
                        }
                    }
                    finally
                    {
                        if (Marshal.IsComObject(drive))
                            Marshal.FinalReleaseComObject(drive);
                    }
                }
                // A requested drive that the rescan no longer lists fails the whole assignment
                // instead of being skipped silently.
                if (!requestedDrives.SetEquals(redirectedDrives))
                {
                    throw RuntimeUnavailable(
                        "선택한 로컬 드라이브가 더 이상 존재하지 않습니다.",
                        unchecked((int)0x80070002));
                }
            }
            finally
            {
                if (collection is not null && Marshal.IsComObject(collection))
                    Marshal.FinalReleaseComObject(collection);
                GC.KeepAlive(nonScriptable);
            }
        }
        catch (InvalidCastException)
        {
            // Every cast failure in this routine, including bad input and unreadable drive names,
            // becomes a capability exception naming the stage that failed.
            throw RuntimeUnavailable(
                $"IMsRdpDriveCollection {stage}",
                unchecked((int)0x80004005u));
        }
    }

    /// <summary>
    /// Reduces a drive name to an upper-case letter root: "d" gives "D:\" and " e:\data " gives
    /// "E:\"; blank or non-letter input such as "1:" throws.
    /// </summary>
    private static string NormalizeDriveRoot(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidCastException();
        var text = value.Trim();
        if (text.Length == 1 && char.IsAsciiLetter(text[0]))
        {
            return char.ToUpperInvariant(text[0]) + ":\\";
        }
        if (text.Length >= 2 && char.IsAsciiLetter(text[0]) && text[1] == ':')
        {
            return char.ToUpperInvariant(text[0]) + @":\";
        }
        throw new InvalidCastException();
    }

    /// <summary>
    /// Selects local PnP devices for redirection before connection, matching instance IDs
    /// case-insensitively.
    /// </summary>
    private void ConfigureDevices(ActiveXPropertyAssignment item)
    {
        string stage = "요청 검증";
        try
        {
            if (_connected)
            {
                throw new COMException(
                    "Device redirection configuration is pre-connect only.",
                    unchecked((int)0x8000FFFFu));
            }
            // At most 64 device IDs are accepted; duplicates that differ only in case are rejected
            // by the count check below.
            if (item.Value is not DeviceRedirectionSelection request ||
                request.SelectedDevices.Count > 64)
            {
                throw new InvalidCastException();
            }
            var requested = request.SelectedDevices
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (requested.Count != request.SelectedDevices.Count)
            {
                throw new InvalidCastException();
            }
            var redirected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            stage = "IMsRdpClientNonScriptable3 QueryInterface";
            var nonScriptable = QueryInterface<IMsRdpClientNonScriptable3>(
                typeof(IMsRdpClientNonScriptable3).GUID.ToString("D"));
            IMsRdpDeviceCollection? collection = null;
            try
            {
                stage = "RedirectDynamicDevices 설정";
                nonScriptable.RedirectDynamicDevices = request.DynamicDevices;
                stage = "DeviceCollection 획득";
                collection = nonScriptable.DeviceCollection;
                stage = "DeviceCollection 재검색";
                collection.RescanDevices(request.DynamicDevices);
                for (uint index = 0; index < collection.DeviceCount; index++)
                {
                    stage = "DeviceByIndex 조회";
                    var device = collection[index];
                    try
                    {
                        var instanceId = device.DeviceInstanceId;
                        // A listed device without an instance ID cannot be matched, so it aborts
                        // the configuration through the cast-failure path.
                        if (string.IsNullOrWhiteSpace(instanceId))
                            throw new InvalidCastException();
                        var selected = request.AllCurrentDevices || requested.Contains(instanceId);
                        stage = "장치 선택 적용";
                        device.RedirectionState = selected;
                        if (selected && requested.Contains(instanceId))
                            redirected.Add(instanceId);
                    }
                    finally
                    {
                        if (Marshal.IsComObject(device))
                            Marshal.FinalReleaseComObject(device);
                    }
                }
                // Fails when any requested device was absent from the rescanned collection.
                if (!requested.SetEquals(redirected))
                {
                    throw RuntimeUnavailable(
                        "선택한 로컬 PnP 장치가 더 이상 존재하지 않습니다.",
                        unchecked((int)0x8000FFFFu));
                }
            }
            finally
            {
                if (collection is not null && Marshal.IsComObject(collection))
                    Marshal.FinalReleaseComObject(collection);
                GC.KeepAlive(nonScriptable);
            }
        }
        catch (InvalidCastException)
        {
            throw RuntimeUnavailable(
                $"IMsRdpDeviceCollection {stage}",
                unchecked((int)0x80004005u));
        }
    }

    /// <summary>
    /// Handles the boolean-only non-scriptable switches through a directly queried interface
    /// instead of late binding.
    /// </summary>
    private void SetNonScriptable(ActiveXPropertyAssignment item)
    {
        if (item.Value is not bool enabled) throw new InvalidCastException();

        var nonScriptable = QueryInterface<IMsRdpClientNonScriptable5>(
            "4F6996D5-D7B1-412C-B0FF-063718566907");

        try
        {
            switch (item.Property)
            {
                case "UseMultimon":
                    nonScriptable.put_UseMultimon(enabled);
                    break;
                case "DisableConnectionBar":
                    nonScriptable.put_DisableConnectionBar(enabled);
                    break;
                case "PromptForCredentials":
                    nonScriptable.put_PromptForCredentials(enabled);
                    break;
                case "AllowPromptingForCredentials":
                    nonScriptable.put_AllowPromptingForCredentials(enabled);
                    break;
                // Any other property name becomes MissingMemberException, reported as
                // PropertyNotFound by Configure.
                default:
                    throw new MissingMemberException(item.Property);
            }
        }
        finally
        {
            GC.KeepAlive(nonScriptable);
        }
    }

    /// <summary>
    /// Builds the capability exception carrying the HRESULT and a user-facing message that embeds
    /// the property or stage name.
    /// </summary>
    private static ActiveXRuntimeCapabilityException RuntimeUnavailable(string property, int hresult)
    {
        return new ActiveXRuntimeCapabilityException(hresult,
            $"{property}는 설치된 Windows/RDP ActiveX에서 연결 전 쓰기와 boolean readback을 지원하지 않습니다. OS 빌드, RDP control 버전 또는 정책 지원을 확인하세요.");
    }

    /// <summary>
    /// Obtains a typed wrapper for the interface ID by raw QueryInterface, for interfaces that late
    /// binding cannot reach.
    /// </summary>
    private T QueryInterface<T>(string iid)
    {
        nint outer = 0, inner = 0;
        try
        {
            outer = Marshal.GetIUnknownForObject(_control!);
            var guid = Guid.Parse(iid);
            var result = Marshal.QueryInterface(outer, in guid, out inner);
            // A failed query is raised as the exception matching its HRESULT, usually a
            // COMException that callers map.
            if (result < 0 || inner == 0) Marshal.ThrowExceptionForHR(result);
            // The returned wrapper holds its own reference, so both raw pointers can be released
            // in the finally block.
            return (T)Marshal.GetObjectForIUnknown(inner);
        }
        finally
        {
            if (inner != 0) Marshal.Release(inner);
            if (outer != 0) Marshal.Release(outer);
        }
    }

    /// <summary>
    /// Returns the first property that exists among the given names in order; for example
    /// RemoteProgram2 is tried before RemoteProgram.
    /// </summary>
    private object Get(IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            try
            {
                return _control!.GetType().InvokeMember(name,
                    System.Reflection.BindingFlags.GetProperty, null, _control, null)!;
            }
            catch (MissingMemberException)
            {
            }
        }
        // When no name exists, the message joins all tried names with '/', such as
        // "RemoteProgram2/RemoteProgram".
        throw new MissingMemberException(string.Join('/', names));
    }

    /// <summary>
    /// Three specific HRESULTs map to their own failure kinds; any other code becomes
    /// PropertyAssignmentFailed, and the raw code is always kept.
    /// </summary>
    private static ActiveXSessionResult Failure(ActiveXPropertyAssignment item, COMException exception)
    {
        var failure = exception.HResult switch
        {
            unchecked((int)0x80004002) => ActiveXSessionFailure.PropertyInterfaceUnavailable,
            unchecked((int)0x80020003) => ActiveXSessionFailure.PropertyNotFound,
            unchecked((int)0x80020005) => ActiveXSessionFailure.PropertyValueRejected,
            _ => ActiveXSessionFailure.PropertyAssignmentFailed
        };
        return new ActiveXSessionResult(false, failure, exception.HResult, item);
    }

    public void Dispose()
    {
        // Only the first call proceeds; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Events are detached before the control is released, so the sink stops calling back into
        // a released object.
        _subscription?.Dispose();
        _subscription = null;
        if (_control is not null && Marshal.IsComObject(_control))
        {
            Marshal.FinalReleaseComObject(_control);
        }
        _control = null;
        // The window is destroyed last, after the control it hosts has been released.
        if (_window != 0) NativeMethods.DestroyWindow(_window);
        _window = 0;
    }

    /// <summary>
    /// Sink callback for the extended disconnect reason; returns 0 after Dispose or when the
    /// property is not an int.
    /// </summary>
    private int ReadExtendedDisconnectReason()
    {
        if (_control is null) return 0;
        var value = _control.GetType().InvokeMember("ExtendedDisconnectReason",
            System.Reflection.BindingFlags.GetProperty, null, _control, null);
        return value is int reason ? reason : 0;
    }
}
