/*
 * Embedded COM enum for answers to a close request: proceed now, or wait for events.
 */
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "XRemote.Generated.MSTSCLib.ControlCloseStatus")]
public enum ControlCloseStatus
{
	controlCloseCanProceed,
	controlCloseWaitForEvents
}
