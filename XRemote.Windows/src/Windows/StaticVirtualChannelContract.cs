namespace XRemote.Windows;

/**
<summary>Bounds the native generic channel bridge to a predictable ASCII contract.</summary>
*/
public static class StaticVirtualChannelContract
{
	/** <summary>Maximum payload, in characters, accepted by the generic bridge.</summary> */
	public const int MaximumPayloadLength = 1048576;

	/**
	<summary>Determine whether a channel name matches the native bridge contract.</summary>

	<param name="value">Channel name.</param>

	<returns>True when the name has one to seven ASCII letters.</returns>

	<example>Valid name.

	```csharp
	StaticVirtualChannelContract.IsValidName("WTSVCHN");
	```
	</example>
	*/
	public static bool IsValidName(string value) => value is { Length: >= 1 and <= 7 } && value.All(static ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z');
}
