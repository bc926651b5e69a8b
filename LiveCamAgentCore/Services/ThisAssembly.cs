/*
 * Holds the agent version as a compile-time constant string.
 */
namespace LiveCam.Agent.Core.Services;

internal static class ThisAssembly
{
    public const string Version = "0.1.0";
}
