using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NortaRo;
using Xunit;

public class ActivationTests : IDisposable
{
    // The trial state is kept in the registry (not here) and in a stream beside the library,
    // which outside Windows is a file of that name.
    static readonly string TrialFile = typeof(WinActivator).Assembly.Location + ":cfx#1bchkdw";

    public ActivationTests() => File.Delete(TrialFile);

    public void Dispose() => File.Delete(TrialFile);

    static WinActivator Make(string key) => new WinActivator("114", "9.9.1", key, "Test Product");

    [Fact]
    public void KeyWithoutServerIsNotActivatedAndMalformedKeySendsNothing()
    {
        // Every request goes through a proxy on 127.0.0.1 that counts connections and drops them:
        // the licence server is never reached.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        int connections = 0;
        var accepting = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await proxy.AcceptTcpClientAsync();
                Interlocked.Increment(ref connections);
            }
        });
        var oldProxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port, BypassOnLocal: true);
        try
        {
            var bad = Make("ABCDE-12345-ABCDE-12345");
            Assert.Equal(activationStatus.key_invalid, bad.activate());
            Assert.Equal(0, Volatile.Read(ref connections));

            var good = Make("ABCDE-12345-ABCDE-12345-ABCDE");
            Assert.Equal(activationStatus.online_connection_error, good.activate());
            Assert.True(Volatile.Read(ref connections) > 0);
            Assert.Null(good.activationInfo());
            Assert.False(good.isSubscription);
            // Nothing is known of the recovery allowance the server keeps.
            Assert.Equal(-1, good.GetRestoredSize());
        }
        finally
        {
            HttpClient.DefaultProxy = oldProxy;
            proxy.Stop();
        }
    }

    [Fact]
    public void OfflineResponseNotSignedByTheServerIsRefused()
    {
        var a = Make("ABCDE-12345-ABCDE-12345-ABCDE");
        var request = Path.Combine(Path.GetTempPath(), "request-" + Guid.NewGuid().ToString("N") + ".activate");
        var response = Path.ChangeExtension(request, ".bin");
        try
        {
            a.saveOfflineRequest(request);
            Assert.Contains("license_key_code=ABCDE-12345-ABCDE-12345-ABCDE", File.ReadAllText(request));

            // A reply claiming success for this machine, in plain text and as blocks of the key's
            // size that the server's key did not make.
            File.WriteAllText(response, "errorCode=0&hid=" + a.getHardwareID() + "&product_id=114&key_type=0");
            Assert.Equal(activationStatus.NOT_ACTIVATED, a.loadOfflineResponse(response));
            var blocks = new byte[512];
            new Random(1).NextBytes(blocks);
            File.WriteAllBytes(response, blocks);
            Assert.Equal(activationStatus.NOT_ACTIVATED, a.loadOfflineResponse(response));
            Assert.Null(a.activationInfo());
        }
        finally
        {
            File.Delete(request);
            File.Delete(response);
        }
    }

    // Stores a trial state as the activator itself saves it.
    static void Store(DateTime first, DateTime last, int days)
    {
        var a = Make(null);
        var t = typeof(WinActivator);
        t.GetField("firstRun", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(a, first);
        t.GetField("lastRun", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(a, last);
        t.GetField("demoDays", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(a, days);
        t.GetMethod("SaveLastRun", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(a, null);
    }

    [Fact]
    public void TrialDaysCountFromFirstRunAndEndWhenClockIsTurnedBack()
    {
        Assert.Equal(14, Make(null).demoDaysLeft());
        Assert.True(File.Exists(TrialFile));

        var now = DateTime.Now;
        Store(now.AddDays(-9.5), now.AddDays(-1), 14);
        Assert.Equal(4, Make(null).demoDaysLeft());

        Store(now.AddDays(-20), now.AddDays(-1), 14);
        Assert.Equal(0, Make(null).demoDaysLeft());

        // The last run lies two days ahead of the clock: it was turned back.
        Store(now.AddDays(-1), now.AddDays(2), 14);
        Assert.Equal(0, Make(null).demoDaysLeft());
    }
}
