/*
 * Embedded COM interface extending IMsTscAx with RequestClose, which reports whether the control
 * may close now or must wait.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("92B4A539-7115-4B7C-A5A9-E5D9EFC2780A")]
[TypeIdentifier]
public interface IMsRdpClient : IMsTscAx
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(37)]
	ControlCloseStatus RequestClose();
}
