/*
 * Builds a fixed feature-support map for one ActiveX client generation and a portable summary from
 * the same data. For seeds every feature as Unsupported, applies a baseline, then applies
 * generation thresholds in order, so a later Set overwrites an earlier one. The finished map is
 * wrapped read-only and handed to the private constructor, while Common is filled through its init
 * accessor. Lookups through the indexer fall back to Unsupported for any feature absent from the
 * map.
 */
using XRemote.Abstractions;

namespace XRemote.Windows;

/** <summary>Windows-side feature facts with an explicit non-success state for runtime probes.</summary> */
public sealed class WindowsRdpCapabilities
{
	/// <summary>
	/// Filled only by For, which seeds it with every RdpFeature value and wraps it in a
	/// ReadOnlyDictionary.
	/// </summary>
	private readonly IReadOnlyDictionary<RdpFeature, RdpFeatureSupport> _features;

	/** <summary>Portable facts derived from the same evidence.</summary> */
	public RdpCapabilities Common { get; private init; } = new();

	/// <summary>
	/// Private so that instances come only from For, which also sets Common through its private
	/// init accessor.
	/// </summary>
	private WindowsRdpCapabilities(ActiveXClientGeneration generation, IReadOnlyDictionary<RdpFeature, RdpFeatureSupport> features)
	{
		Generation = generation;
		_features = features;
	}

	/** <summary>Control generation used for this immutable map.</summary> */
	public ActiveXClientGeneration Generation { get; }

	/**
	<summary>Look up one feature.</summary>

	<param name="feature">Feature fact.</param>

	<returns>Definitive support.</returns>

	<example>Read the visibility contract.

	```csharp
	capability[RdpFeature.FullScreen];
	```
	</example>
	*/
	public RdpFeatureSupport this[RdpFeature feature] => _features.TryGetValue(feature, out var value) ? value : RdpFeatureSupport.Unsupported;

	/**
	<summary>Create an immutable capability map for one generation.</summary>

	<param name="generation">Known client generation.</param>

	<returns>Explicit support map; unknown-only probes remain non-success.</returns>

	<example>Create the windows capability map.

	```csharp
	WindowsRdpCapabilities.For(generation);
	```
	</example>
	*/
	public static WindowsRdpCapabilities For(ActiveXClientGeneration generation)
	{
		// Seeding every enum value means each feature has an entry, so the direct index in
		// IsAvailable finds every key, and any feature no block raises stays Unsupported.
		var values = Enum.GetValues<RdpFeature>().ToDictionary(static feature => feature, static _ => RdpFeatureSupport.Unsupported);
		Set(values, RdpFeatureSupport.Supported, RdpFeature.MonitorEnumeration);
		Set(values, RdpFeatureSupport.RequiresRuntimeProbe, RdpFeature.SessionShadowDelegation);
		// The >= checks compare the underlying enum values, so the blocks add up: MsRdpClient10
		// gets the 7, 8, 9 and 10 blocks and the later DynamicResolution block, but not the 11
		// block.
		if (generation >= ActiveXClientGeneration.MsRdpClient7)
		{
			Set(values, RdpFeatureSupport.Supported, RdpFeature.NetworkLevelAuthentication, RdpFeature.CredSsp, RdpFeature.ClipboardRedirection,
				RdpFeature.DriveRedirection, RdpFeature.PrinterRedirection, RdpFeature.SmartCardRedirection, RdpFeature.AudioPlayback, RdpFeature.FullScreen);
			Set(values, RdpFeatureSupport.Supported, RdpFeature.ComPortRedirection, RdpFeature.SessionProgram, RdpFeature.AdministrativeSession,
				RdpFeature.PublicMode, RdpFeature.AutoReconnect, RdpFeature.ExperienceSettings, RdpFeature.ConnectionBar,
				RdpFeature.RemoteSecureAttentionReplacement);
			Set(values, RdpFeatureSupport.Supported, RdpFeature.StaticVirtualChannels);
		}
		if (generation >= ActiveXClientGeneration.MsRdpClient8)
		{
			Set(values, RdpFeatureSupport.Supported, RdpFeature.Gateway, RdpFeature.AudioCapture, RdpFeature.MultiMonitor, RdpFeature.RemoteApp);
			Set(values, RdpFeatureSupport.Supported, RdpFeature.PlugAndPlayRedirection, RdpFeature.GatewayCredentialPolicy);
		}
		if (generation >= ActiveXClientGeneration.MsRdpClient9)
		{
			// RequiresRuntimeProbe counts as a non-success state: IsAvailable reports false for
			// it, so these features never appear as available in Common.
			Set(values, RdpFeatureSupport.RequiresRuntimeProbe, RdpFeature.UsbRedirection);
			Set(values, RdpFeatureSupport.Supported, RdpFeature.SelectedMonitors);
			Set(values, RdpFeatureSupport.RequiresRuntimeProbe, RdpFeature.LocationRedirection, RdpFeature.WebAuthnRedirection, RdpFeature.RemoteAppMetadata);
		}
		if (generation >= ActiveXClientGeneration.MsRdpClient10)
		{
			Set(values, RdpFeatureSupport.Supported, RdpFeature.RemoteCredentialGuard, RdpFeature.RestrictedAdmin);
		}
		if (generation >= ActiveXClientGeneration.MsRdpClient9)
		{
			// DynamicResolution is only ever set to RequiresRuntimeProbe or left Unsupported, so
			// Common.DynamicResolution comes out false for every generation.
			Set(values, RdpFeatureSupport.RequiresRuntimeProbe, RdpFeature.DynamicResolution);
		}
		if (generation >= ActiveXClientGeneration.MsRdpClient11)
		{
			Set(values, RdpFeatureSupport.RequiresRuntimeProbe, RdpFeature.CameraRedirection);
		}
		// Common is built from the same dictionary that the read-only map wraps, so the indexer
		// and the portable flags cannot disagree.
		return new WindowsRdpCapabilities(generation, new System.Collections.ObjectModel.ReadOnlyDictionary<RdpFeature, RdpFeatureSupport>(values)) { Common = new RdpCapabilities
		{
			MultiMonitor = IsAvailable(values, RdpFeature.MultiMonitor), DynamicResolution = IsAvailable(values, RdpFeature.DynamicResolution), Gateway = IsAvailable(values, RdpFeature.Gateway),
			ClipboardRedirection = IsAvailable(values, RdpFeature.ClipboardRedirection), DriveRedirection = IsAvailable(values, RdpFeature.DriveRedirection), PrinterRedirection = IsAvailable(values, RdpFeature.PrinterRedirection),
			SmartCardRedirection = IsAvailable(values, RdpFeature.SmartCardRedirection), AudioPlayback = IsAvailable(values, RdpFeature.AudioPlayback), AudioCapture = IsAvailable(values, RdpFeature.AudioCapture),
			RemoteCredentialGuard = IsAvailable(values, RdpFeature.RemoteCredentialGuard), RestrictedAdmin = IsAvailable(values, RdpFeature.RestrictedAdmin)
		} };
	}

	/// <summary>
	/// Only Supported counts as available; RequiresRuntimeProbe and Unsupported both give false.
	/// </summary>
	private static bool IsAvailable(IReadOnlyDictionary<RdpFeature, RdpFeatureSupport> values, RdpFeature feature) => values[feature] == RdpFeatureSupport.Supported;

	/// <summary>
	/// Overwrites rather than merges, so the last call for a feature wins; an empty features array
	/// changes nothing.
	/// </summary>
	private static void Set(IDictionary<RdpFeature, RdpFeatureSupport> values, RdpFeatureSupport support, params RdpFeature[] features)
	{
		foreach (var feature in features)
		{
			values[feature] = support;
		}
	}
}
