using Microsoft.Win32;

namespace XRemote.Windows;

/** <summary>Probes the registry for registered ActiveX control classes.</summary> */
public sealed class WindowsRegistryActiveXRegistrationSource : IActiveXRegistrationSource
{
	/**
	<summary>Check whether a control class is registered.</summary>

	<param name="classId">Class identifier of the control.</param>

	<returns>Registered.</returns>

	<example>Check one control.

	```csharp
	source.IsRegistered(id);
	```
	</example>
	*/
	public bool IsRegistered(Guid classId)
	{
		// Returns false instead of reaching the Windows-only registry API.
		if (!OperatingSystem.IsWindows())
		{
			return false;
		}
		// The D format inside doubled braces yields a key such as CLSID\{guid-in-hyphenated-form}.
		var path = $@"CLSID\{{{classId:D}}}";
		using var native = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64).OpenSubKey(path);
		if (native is not null)
		{
			return true;
		}
		// A control registered only in the 32-bit view still counts as registered.
		using var wow64 = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32).OpenSubKey(path);
		return wow64 is not null;
	}
}
