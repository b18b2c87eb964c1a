using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("09750604-D625-47C1-9FCD-F09F735705D7")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[TypeIdentifier]
public interface IMsRdpCameraRedirConfig
{
	bool Redirected
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		set;
	}
}
