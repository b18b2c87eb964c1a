using System.Reflection;
using System.Runtime.InteropServices;
using XRemote.Windows.Interop;

namespace XRemote.Windows.Hosting;

/// <summary>
/// A setting the installed control generation cannot take, with the HRESULT that showed it.
/// </summary>
public sealed class ActiveXRuntimeCapabilityException(int hresult, string message) : Exception(message)
{
    /// <summary>
    /// Kept separately from Exception.HResult, which this constructor leaves at its default.
    /// </summary>
    public int HResultCode { get; } = hresult;
}

/// <summary>
/// Control properties that return each settings object, newest first; Get takes the first one the
/// control exposes.
/// </summary>
internal static class RdpComInterfaceCatalog
{
    /// <summary>
    /// A newer settings generation goes at the front of the list; a name the control lacks is
    /// skipped.
    /// </summary>
    public static readonly IReadOnlyList<string> AdvancedSettingsProperties =
        ["AdvancedSettings9", "AdvancedSettings8", "AdvancedSettings7", "AdvancedSettings6", "AdvancedSettings5",
         "AdvancedSettings4", "AdvancedSettings3", "AdvancedSettings2", "AdvancedSettings"];

    public static readonly IReadOnlyList<string> SecuredSettingsProperties =
        ["SecuredSettings3", "SecuredSettings2", "SecuredSettings"];

    public static readonly IReadOnlyList<string> TransportSettingsProperties =
        ["TransportSettings4", "TransportSettings3", "TransportSettings2", "TransportSettings"];
}

internal sealed partial class AtlRdpActiveXHostAdapter
{
    /// <summary>
    /// Formatted with dashes and no braces, the form passed to QueryInterface.
    /// </summary>
    private static readonly string ExtendedSettingsIid = typeof(IMsRdpExtendedSettings).GUID.ToString("D");

    private void SetExtended(ActiveXPropertyAssignment item)
    {
        var extended = QueryInterface<IMsRdpExtendedSettings>(ExtendedSettingsIid);
        try
        {
            // A property cannot be passed by ref, so the value goes through a local and the
            // assignment record is not altered.
            var value = item.Value;
            extended.put_Property(item.Property, ref value);
        }
        finally
        {
            GC.KeepAlive(extended);
        }
    }

    /// <summary>
    /// Reads a configured property back from the interface it was written to. A setting that has no
    /// readback, or whose read fails, is Unknown rather than Different.
    /// </summary>
    private AppliedSettingObservation ReadApplied(ActiveXPropertyAssignment item)
    {
        // For example "IMsRdpClient.FullScreen"; the path names the observation whatever its state
        // turns out to be.
        var path = item.Interface + "." + item.Property;
        if (_control is null) return new(path, AppliedSettingState.Unknown, "control released");
        object? target = null;
        try
        {
            if (item.Interface == "IMsRdpExtendedSettings")
            {
                var extended = QueryInterface<IMsRdpExtendedSettings>(ExtendedSettingsIid);
                try { return Observe(path, item.Value, extended.get_Property(item.Property)); }
                finally { GC.KeepAlive(extended); }
            }
            target = item.Interface switch
            {
                "IMsRdpClient" => _control,
                "IMsRdpClientAdvancedSettings" => Get(RdpComInterfaceCatalog.AdvancedSettingsProperties),
                "IMsRdpClientSecuredSettings" => Get(RdpComInterfaceCatalog.SecuredSettingsProperties),
                "IMsRdpClientTransportSettings" => Get(RdpComInterfaceCatalog.TransportSettingsProperties),
                "ITSRemoteProgram" => Get(["RemoteProgram2", "RemoteProgram"]),
                _ => null
            };
            if (target is null) return new(path, AppliedSettingState.Unknown, "no readback");
            return Observe(path, item.Value, target.GetType().InvokeMember(item.Property,
                BindingFlags.GetProperty, null, target, null));
        }
        catch (Exception exception) when (exception is COMException or MissingMemberException
            or TargetInvocationException or InvalidCastException)
        {
            // Only the exception type name is kept, for example "COMException", so no message text
            // lands in the snapshot.
            return new(path, AppliedSettingState.Unknown, exception.GetType().Name);
        }
        finally
        {
            // Only wrappers fetched through Get are released; the control is shared with the rest
            // of the adapter.
            if (target is not null && target != _control && Marshal.IsComObject(target))
                Marshal.FinalReleaseComObject(target);
        }
    }
}
