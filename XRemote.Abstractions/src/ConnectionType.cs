/*
 * Connection speed classes numbered from 1: Modem is 1 through Lan at 6, then Automatic at 7; 0
 * names no member.
 */
namespace XRemote.Abstractions;

public enum ConnectionType
{
    Modem = 1,
    LowSpeedBroadband,
    Satellite,
    HighSpeedBroadband,
    Wan,
    Lan,
    Automatic = 7,
}
