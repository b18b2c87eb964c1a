namespace XRemote.Windows;

/// <summary>ActiveX registration identity and emitted client generation.</summary>
/// <param name="ClassId">Registered class identifier.</param>
/// <param name="Generation">Client generation emitted for the identity.</param>
public sealed record ActiveXRegistration(Guid ClassId, ActiveXClientGeneration Generation);

/// <summary>Probes known RDP ActiveX identities through an injectable registration source.</summary>
public sealed class ActiveXCapabilityProbe
{
    /// <summary>Known control class identities in newest-first order.</summary>
    public static readonly IReadOnlyList<ActiveXRegistration> KnownRegistrations =
    [
        new(Guid.Parse("{22A7E88C-5BF5-4DE6-B687-60F7331DF190}"), ActiveXClientGeneration.MsRdpClient11),
        new(Guid.Parse("{1DF7C823-B2D4-4B54-975A-F2AC5D7CF8B8}"), ActiveXClientGeneration.MsRdpClient11),
        new(Guid.Parse("{C0EFA91A-EEB7-41C7-97FA-F0ED645EFB24}"), ActiveXClientGeneration.MsRdpClient10),
        new(Guid.Parse("{8B918B82-7985-4C24-89DF-C33AD2BBFBCD}"), ActiveXClientGeneration.MsRdpClient10),
        new(Guid.Parse("{A0C63C30-F08D-4AB4-907C-34905D770C7D}"), ActiveXClientGeneration.MsRdpClient9),
        new(Guid.Parse("{54D38BF7-B1EF-4479-9674-1BD6EA465258}"), ActiveXClientGeneration.MsRdpClient8),
        new(Guid.Parse("{A9D7038D-B5ED-472E-9C47-94BEA90A5910}"), ActiveXClientGeneration.MsRdpClient7)
    ];

    /// <summary>Returns capabilities derived from an explicitly injectable registration source.</summary>
    /// <param name="registrations">Registration lookup source.</param>
    /// <returns>Capabilities of the newest known MsRdp ActiveX control available.</returns>
    public WindowsRdpCapabilities Probe(IActiveXRegistrationSource registrations)
    {
        // Rejects null before any registration lookup runs.
        ArgumentNullException.ThrowIfNull(registrations);
        // The list is scanned in order and stops at the first registered class id, so the
        // newest-first order of KnownRegistrations decides the result. Either id of a generation
        // counts. When nothing is registered, the generation falls back to Unknown.
        var generation = KnownRegistrations.FirstOrDefault(item => registrations.IsRegistered(item.ClassId))?.Generation
            ?? ActiveXClientGeneration.Unknown;
        // Capabilities depend only on the generation, so Unknown is also passed through here.
        return WindowsRdpCapabilities.For(generation);
    }
}
