/*
 * Checks how the plug-in's settings are synced: a server reloads its edited config file, a client
 * keeps the server's locked values over its own file and later changes, and a server drops a
 * client that reports too old a version. Helpers rewrite the file's WardMaxRadius entry, build the
 * package a server sends, and run an RPC call under another peer's id. The tests share one world,
 * so each one puts the radius back to 32 before it ends.
 */
using System.IO;
using CalvoTo;
using Xunit;

public class SettingsTests {
    private static string ConfigFile => Path.Combine(TestWorld.ConfigPath, "Lorbeto.Skyla.cfg");

    private static void WriteWardMaxRadius(float radius) {
        string text = File.ReadAllText(ConfigFile);
        // The pattern takes the value up to the next whitespace, so "WardMaxRadius = 32" becomes
        // "WardMaxRadius = 20".
        File.WriteAllText(ConfigFile, System.Text.RegularExpressions.Regex.Replace(text, @"WardMaxRadius = \S+", $"WardMaxRadius = {radius}"));
    }

    /// <summary>
    /// The package a server sends: its version and minimum, then each synced entry.
    /// </summary>
    private static ZPackage ServerValues(string version, string key, string value) {
        var package = new ZPackage();
        package.Write(version);
        package.Write(version);
        package.Write(1);
        package.Write("Config");
        package.Write(key);
        package.Write(value);
        return package;
    }

    private static void AsPeer(long peer, System.Action call) {
        long own = ZRoutedRpc.instance.m_id;
        // The call runs with the routed RPC id set to the given peer, and the process's own id is
        // put back afterwards.
        ZRoutedRpc.instance.m_id = peer;
        call();
        ZRoutedRpc.instance.m_id = own;
    }

    [Fact]
    public void TheServerReloadsItsChangedConfigFile() {
        TestWorld.Start();
        // The world runs a moment, so no earlier file event waits in its queue; then nothing but
        // the plug-in holds its file watcher.
        TestWorld.WaitFor(() => false, 0.3);
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        WriteWardMaxRadius(20f);
        Assert.True(TestWorld.WaitFor(() => SkylaConfig.MaxSkylaRadius() == 20f));
        SkylaConfig.s_maxSingleSkylaRadius.Value = 32f;
    }

    [Fact]
    public void AClientNeitherReloadsItsFileNorLetsItOverrideTheServersLockedValues() {
        TestWorld.Start();
        // The process acts as a client until the finally block makes it the server again, even if
        // an assertion fails.
        ZNet.SetServer(false);
        try {
            WriteWardMaxRadius(20f);
            // A reload, if the client did one, would land within this wait.
            TestWorld.WaitFor(() => false, 1.5);
            Assert.Equal(32f, SkylaConfig.MaxSkylaRadius());

            AsPeer(1L, () => ZRoutedRpc.instance.InvokeRoutedRPC("Skyla ConfigSync", ServerValues("0.5.5", "WardMaxRadius", "24")));
            Assert.Equal(24f, SkylaConfig.MaxSkylaRadius());
            Assert.Contains("WardMaxRadius = 20", File.ReadAllText(ConfigFile));

            SkylaConfig.s_maxSingleSkylaRadius.Value = 28f;
            Assert.Equal(24f, SkylaConfig.MaxSkylaRadius());

            // A package with an older version must not replace the value the client already took.
            AsPeer(1L, () => ZRoutedRpc.instance.InvokeRoutedRPC("Skyla ConfigSync", ServerValues("0.5.4", "WardMaxRadius", "16")));
            Assert.Equal(24f, SkylaConfig.MaxSkylaRadius());
            WriteWardMaxRadius(32f);
            TestWorld.WaitFor(() => false, 1.0);
        } finally {
            ZNet.SetServer(true);
        }
        SkylaConfig.s_maxSingleSkylaRadius.Value = 32f;
    }

    [Fact]
    public void TheServerRefusesAClientBelowItsMinimumVersion() {
        TestWorld.Start();
        ZNetPeer oldClient = new ZNetPeer(new ZSocket("Steam_1234"), 4321L, "Old");
        ZNetPeer newClient = new ZNetPeer(new ZSocket("Steam_5678"), 8765L, "New");
        ZNet.instance.OnNewConnection(oldClient);
        ZNet.instance.OnNewConnection(newClient);
        var oldHello = new ZPackage();
        oldHello.Write("0.5.4");
        oldHello.Write("0.5.4");
        oldHello.Write(0);
        // The old client's package carries 0.5.4 as both its version and its minimum, and the
        // server is expected to drop only that peer.
        AsPeer(oldClient.m_uid, () => ZRoutedRpc.instance.InvokeRoutedRPC("Skyla ConfigSync", oldHello));
        Assert.Null(ZNet.instance.GetPeer(oldClient.m_uid));
        Assert.NotNull(ZNet.instance.GetPeer(newClient.m_uid));
        ZNet.instance.Disconnect(newClient);
    }
}
