using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("FDD029F9-467A-4C49-8529-64B521DBD1B4")]
[TypeIdentifier]
public interface ITSRemoteProgram
{
	bool RemoteProgramMode
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
	}

	[MethodImpl(MethodImplOptions.InternalCall)]
	void ServerStartProgram([In][MarshalAs(UnmanagedType.BStr)] string bstrExecutablePath, [In][MarshalAs(UnmanagedType.BStr)] string bstrFilePath, [In][MarshalAs(UnmanagedType.BStr)] string bstrWorkingDirectory, [In] bool vbExpandEnvVarInWorkingDirectoryOnServer, [In][MarshalAs(UnmanagedType.BStr)] string bstrArguments, [In] bool vbExpandEnvVarInArgumentsOnServer);
}
