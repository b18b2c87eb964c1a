/*
 * Creates an RDP ActiveX control inside an ATL host window that is a child of a caller-supplied
 * window, and wraps both in an adapter. The constructor maps the client generation to a fixed
 * CLSID string. Create passes that string as the window text of an AtlAxWin window, so that ATL
 * instantiates the control. Create then takes the control's IUnknown, turns it into a runtime
 * wrapper and hands the window and wrapper to AtlRdpActiveXHostAdapter. Failures come back as an
 * ActiveXSessionResult carrying a failure kind and, where available, a Win32 error or HRESULT.
 */
using System.Runtime.InteropServices;
using XRemote.Diagnostics;

namespace XRemote.Windows.Hosting;

/// <summary>
/// Creates supported immutable RDP ActiveX CLSIDs inside ATL's v1 host.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AtlRdpActiveXHostAdapterFactory : IActiveXHostAdapterFactory
{
    private readonly string _classId;

    public AtlRdpActiveXHostAdapterFactory(ActiveXClientGeneration generation = ActiveXClientGeneration.MsRdpClient11)
    {
        // Any other value, including an undefined cast, throws here, so a constructed factory
        // holds one of the two CLSIDs.
        _classId = generation switch
        {
            ActiveXClientGeneration.MsRdpClient10 => "{8B918B82-7985-4C24-89DF-C33AD2BBFBCD}",
            ActiveXClientGeneration.MsRdpClient11 => "{1DF7C823-B2D4-4B54-975A-F2AC5D7CF8B8}",
            _ => throw new ArgumentOutOfRangeException(nameof(generation), "Only supported RDP ActiveX generations can be hosted."),
        };
    }

    /// <inheritdoc />
    public ActiveXHostCreation Create(IntPtr parentWindow)
    {
        // A child window needs a real parent, so a zero handle is rejected before any native call.
        if (parentWindow == IntPtr.Zero)
        {
            return new(new ActiveXSessionResult(false, ActiveXSessionFailure.InvalidParentWindow));
        }

        try
        {
            // AtlAxWinInit registers the AtlAxWin window class; without it, the CreateWindowEx
            // call below has no class to create.
            if (!NativeMethods.AtlAxWinInit())
            {
                return new(new ActiveXSessionResult(
                    false,
                    ActiveXSessionFailure.ComActivationFailed,
                    Marshal.GetLastWin32Error()));
            }

            const uint WS_CHILD = 0x40000000;
            const uint WS_VISIBLE = 0x10000000;
            const uint WS_CLIPCHILDREN = 0x02000000;
            // AtlAxWin reads the window name as the CLSID of the control to create. The host
            // starts at 1x1 pixels at the parent's origin.
            var hostWindow = NativeMethods.CreateWindowEx(
                0,
                "AtlAxWin",
                _classId,
                WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
                0,
                0,
                1,
                1,
                parentWindow,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);
            // Every failure to create the window is reported as NotRegistered, with the last Win32
            // error attached.
            if (hostWindow == IntPtr.Zero)
            {
                return new(new ActiveXSessionResult(
                    false,
                    ActiveXSessionFailure.NotRegistered,
                    Marshal.GetLastWin32Error()));
            }

            // A negative HRESULT counts as failure, and so does a success that returns a null
            // pointer; the window is destroyed in both cases.
            var hostResult = NativeMethods.AtlAxGetControl(hostWindow, out var unknown);
            if (hostResult < 0 || unknown == IntPtr.Zero)
            {
                NativeMethods.DestroyWindow(hostWindow);
                return new(new ActiveXSessionResult(
                    false,
                    ActiveXSessionFailure.ComActivationFailed,
                    hostResult));
            }

            object control;
            // The wrapper holds its own reference, so the raw reference from AtlAxGetControl is
            // released in finally whether or not wrapping succeeds.
            try
            {
                control = Marshal.GetObjectForIUnknown(unknown);
            }
            finally
            {
                Marshal.Release(unknown);
            }

            // The three catches share the same cleanup: the wrapper is fully released and the host
            // window destroyed, because no adapter will own them. Only COMException passes an
            // HRESULT into the result.
            try
            {
                var adapter = new AtlRdpActiveXHostAdapter(hostWindow, control);
                return new(ActiveXSessionResult.Success, adapter);
            }
            catch (COMException exception)
            {
                if (Marshal.IsComObject(control))
                {
                    Marshal.FinalReleaseComObject(control);
                }
                NativeMethods.DestroyWindow(hostWindow);
                return new(new ActiveXSessionResult(
                    false,
                    ActiveXSessionFailure.EventSubscriptionFailed,
                    exception.HResult));
            }
            catch (InvalidOperationException)
            {
                if (Marshal.IsComObject(control))
                {
                    Marshal.FinalReleaseComObject(control);
                }
                NativeMethods.DestroyWindow(hostWindow);
                return new(new ActiveXSessionResult(
                    false,
                    ActiveXSessionFailure.EventSubscriptionFailed));
            }
            catch (ArgumentException)
            {
                if (Marshal.IsComObject(control))
                {
                    Marshal.FinalReleaseComObject(control);
                }
                NativeMethods.DestroyWindow(hostWindow);
                return new(new ActiveXSessionResult(
                    false,
                    ActiveXSessionFailure.EventSubscriptionFailed));
            }
        }
        catch (COMException exception)
        {
            // COM errors from earlier steps, such as wrapping the IUnknown, end up here as
            // ComActivationFailed with their HRESULT.
            return new(new ActiveXSessionResult(
                false,
                ActiveXSessionFailure.ComActivationFailed,
                exception.HResult));
        }
        catch (DllNotFoundException)
        {
            // Raised when a native library behind the NativeMethods calls cannot be loaded.
            return new(new ActiveXSessionResult(
                false,
                ActiveXSessionFailure.LocalApiFailure));
        }
    }
}
