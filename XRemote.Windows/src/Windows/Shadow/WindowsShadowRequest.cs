/*
 * Carries the RDP endpoint, the target session id, and the control and no-consent-prompt flags for
 * one shadow request.
 */
using XRemote.Abstractions;
namespace XRemote.Windows.Shadow;
public sealed record WindowsShadowRequest(RdpEndpoint Endpoint, uint SessionId, bool Control, bool NoConsentPrompt);
