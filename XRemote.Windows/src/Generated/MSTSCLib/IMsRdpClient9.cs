/*
 * Embedded COM interface extending IMsRdpClient8 with one parameterless call,
 * SyncSessionDisplaySettings, dispatched through DispId 801.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("28904001-04B6-436C-A55B-0AF1A0883DC9")]
[TypeIdentifier]
public interface IMsRdpClient9 : IMsRdpClient8
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(801)]
	void SyncSessionDisplaySettings();
}
