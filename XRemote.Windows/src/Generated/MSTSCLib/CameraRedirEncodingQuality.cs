/*
 * Embedded COM enum of three camera redirection encoding quality levels, numbered zero to two.
 */
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "XRemote.Generated.MSTSCLib.CameraRedirEncodingQuality")]
public enum CameraRedirEncodingQuality
{
	encodingQualityLow,
	encodingQualityMedium,
	encodingQualityHigh
}
