using System.Runtime.CompilerServices;

static class TestEnvironment
{
    // The SSH code browses the network for hosts by mDNS: in tests it stays on the loopback interface.
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("DD_MDNS_INTERFACE", "lo");
}
