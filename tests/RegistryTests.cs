/*
 * Checks the server's per-player area limits and the maximum ward radius. RemainingAreaAskedBy
 * fakes a request from a connected peer whose host name carries the player's Steam ID. It then
 * reads the remaining area that LocalManager holds after answering. The limits come from an
 * override file of "<id> <limit>" lines, and 9600 is the default used when no line matches.
 */
using System;
using System.IO;
using CalvoTo;
using UnityEngine;
using Xunit;

public class RegistryTests {
    private static string OverrideFile => Path.Combine(TestWorld.ConfigPath, "skyla_area_overrides.txt");

    /// <summary>
    /// A connected peer with this host name asks the server for a player's info.
    /// </summary>
    private static float RemainingAreaAskedBy(string hostName, long playerID) {
        // The peer's uid is 3000 plus the host-name length. Each peer is disconnected before the
        // next call, so two names of the same length never coexist.
        var peer = new ZNetPeer(new ZSocket(hostName), 3000L + hostName.Length, "Peer");
        ZNet.instance.OnNewConnection(peer);
        long own = ZRoutedRpc.instance.m_id;
        // Swapping m_id makes the request look as if it comes from the peer. The finally block
        // restores the id and disconnects even if the request throws.
        ZRoutedRpc.instance.m_id = peer.m_uid;
        try {
            LocalManager.RequestInfo(playerID);
        } finally {
            ZRoutedRpc.instance.m_id = own;
            ZNet.instance.Disconnect(peer);
        }
        return LocalManager.GetRemainingArea();
    }

    private static float RemainingAreaAskedByNoPeer(long playerID) {
        long own = ZRoutedRpc.instance.m_id;
        // 123456 matches no connected peer. The expected 700 at the end of the host-name test
        // shows that such a request uses the "<unknown>" line.
        ZRoutedRpc.instance.m_id = 123456L;
        LocalManager.RequestInfo(playerID);
        ZRoutedRpc.instance.m_id = own;
        return LocalManager.GetRemainingArea();
    }

    [Fact]
    public void TheServerFindsTheSavedWardsAndAnswersWithTheAreaLimitAndWards() {
        TestWorld.Start();
        // The NaN fallback is not what comes back, so after start-up the saved ward's SkylaRadius
        // must hold 0.
        Assert.Equal(0f, ZDOMan.instance.GetZDO(TestWorld.SavedNaNWard).GetFloat("SkylaRadius", float.NaN));
        File.WriteAllText(OverrideFile, "76561198000000001 2000\n");
        try {
            // The saved creator's remaining area is the peer's limit less TestWorld.Area(10f). For
            // the listed ID that is 2000 less that area; for an unlisted ID it is 9600 less that
            // area.
            Assert.Equal(2000f - TestWorld.Area(10f), RemainingAreaAskedBy("Steam_76561198000000001", TestWorld.SavedCreator), 2);
            Assert.Equal(9600f - TestWorld.Area(10f), RemainingAreaAskedBy("Steam_76561198000000002", TestWorld.SavedCreator), 2);
        } finally {
            File.Delete(OverrideFile);
        }
    }

    [Fact]
    public void TheOverrideFileDropsCommentsBadNumbersAndDuplicatesAndAMissingFileKeepsTheTable() {
        TestWorld.Start();
        // Reading the lines in turn: the "//" line is skipped. The first "111" line (1000) wins
        // over its duplicate (3000). "abc" and a missing number fall back to 9600, and -50 gives a
        // remaining area of 0.
        File.WriteAllText(OverrideFile, "// 111 5000\n111 1000\n111 3000\n222 abc\n333 -50\n444\n");
        Assert.Equal(1000f, RemainingAreaAskedBy("Steam_111", 1L));
        Assert.Equal(9600f, RemainingAreaAskedBy("Steam_222", 1L));
        Assert.Equal(0f, RemainingAreaAskedBy("Steam_333", 1L));
        Assert.Equal(9600f, RemainingAreaAskedBy("Steam_444", 1L));
        // After the file is deleted, the table loaded earlier stays in force. An empty file, by
        // contrast, replaces it, so 111 drops back to 9600.
        File.Delete(OverrideFile);
        Assert.Equal(1000f, RemainingAreaAskedBy("Steam_111", 1L));
        File.WriteAllText(OverrideFile, "");
        Assert.Equal(9600f, RemainingAreaAskedBy("Steam_111", 1L));
        File.Delete(OverrideFile);
    }

    [Fact]
    public void ThePeersSteamIDIsItsHostNameLessThePrefix() {
        TestWorld.Start();
        File.WriteAllText(OverrideFile, "555 500\n<unknown> 700\n");
        try {
            Assert.Equal(500f, RemainingAreaAskedBy("Steam_555", 1L));
            // Only one leading "Steam_" is removed. A bare "555" matches, but "Steam_Steam_555"
            // leaves "Steam_555", which is not listed.
            Assert.Equal(500f, RemainingAreaAskedBy("555", 1L));
            Assert.Equal(9600f, RemainingAreaAskedBy("Steam_Steam_555", 1L));
            Assert.Equal(700f, RemainingAreaAskedByNoPeer(1L));
        } finally {
            File.Delete(OverrideFile);
        }
    }

    [Fact]
    public void TheMaximumRadiusIsBoundByAreaMaximumOtherOwnersAndNoBuildLocations() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site);
        // Alone, the ward may reach 32. A second ward whose ZDO has been destroyed does not lower
        // this.
        Assert.Equal(32f, LocalManager.GetMaxRadiusForSkyla(ward), 3);
        Skyla distant = TestWorld.PlaceWard(owner, TestWorld.NewSite());
        ZDOMan.instance.DestroyZDO(distant.GetComponent<ZNetView>().GetZDO());
        Assert.Equal(32f, LocalManager.GetMaxRadiusForSkyla(ward), 3);

        // The smaller limit only takes effect at OnRespawn, and the result still follows it after
        // the config is set back to 9600. The expected 15.811 is sqrt(15² + 5²) = sqrt(250). The
        // second OnRespawn then restores the normal limit.
        SkylaConfig.s_totalSkylaAreaLimit.Value = TestWorld.Area(15f) + TestWorld.Area(5f);
        owner.OnRespawn();
        SkylaConfig.s_totalSkylaAreaLimit.Value = 9600f;
        Assert.Equal(Math.Sqrt(250f), LocalManager.GetMaxRadiusForSkyla(ward), 3);
        owner.OnRespawn();

        // Another player's ward 35 away with radius 18 leaves 35 − 18 = 17.
        Skyla neighbours = TestWorld.PlaceWard(TestWorld.NewPlayer(site), site + new Vector3(35f, 0f, 0f));
        neighbours.SetRadius(18f);
        Assert.Equal(17f, LocalManager.GetMaxRadiusForSkyla(ward), 3);

        // A location 28 away with exterior radius 20 caps the radius at 28 − 20 = 8. The location
        // is destroyed so that it does not affect later tests.
        Location location = new GameObject("Location").AddComponent<Location>();
        location.transform.position = site + new Vector3(0f, 0f, -28f);
        location.m_exteriorRadius = 20f;
        Assert.Equal(8f, LocalManager.GetMaxRadiusForSkyla(ward), 3);
        UnityEngine.Object.Destroy(location.gameObject);
    }
}
