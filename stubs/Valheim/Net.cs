// Plain stand-in for the game's (Valheim's) networking: ZNet with its peers and clock, ZDOs and
// their manager, ZNetView, ZNetScene, ZRoutedRpc and ZPackage. Everything lives in this one
// process: a routed or object RPC is delivered to the handlers registered here, its sender being
// ZRoutedRpc.instance.m_id, which the host may set to play a connected peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public interface ISocket {
    string GetHostName();
}

/// <summary>
/// A connection to a peer known by its host name (for Steam peers "Steam_&lt;SteamID&gt;").
/// </summary>
public class ZSocket : ISocket {
    private readonly string m_hostName;
    public ZSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public class ZNetPeer {
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, long uid, string playerName) {
        m_socket = socket;
        m_uid = uid;
        m_playerName = playerName;
    }
}

public class ZNet : MonoBehaviour {
    public static ZNet instance;
    private static bool s_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime = 2040.0;

    /// <summary>
    /// Chooses, before the world starts, whether this process is the server.
    /// </summary>
    public static void SetServer(bool server) => s_isServer = server;

    private void Awake() {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(ZDOMan.GetSessionID());
    }

    private void Update() {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() => s_isServer;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    public void OnNewConnection(ZNetPeer peer) {
        m_peers.Add(peer);
        Debug.Log($"ZNet: new connection {peer.m_uid} ({peer.m_socket.GetHostName()})");
    }

    public void Disconnect(ZNetPeer peer) {
        if (m_peers.Remove(peer))
            Debug.Log($"ZNet: disconnected {peer.m_uid} ({peer.m_socket.GetHostName()})");
    }
}

public readonly struct ZDOID : IEquatable<ZDOID> {
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>
/// A networked object's data: values are kept per type, so a float, a string and an int may share
/// one key. Bools are kept as ints, as the game does.
/// </summary>
public class ZDO {
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner) {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public bool IsValid() => ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out float v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out int v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_ints.TryGetValue(name, out int v) ? v != 0 : defaultValue;

    public void Set(string name, float value) => m_floats[name] = value;
    public void Set(string name, int value) => m_ints[name] = value;
    public void Set(string name, long value) => m_longs[name] = value;
    public void Set(string name, string value) => m_strings[name] = value;
    public void Set(string name, bool value) => m_ints[name] = value ? 1 : 0;

    internal void Save(BinaryWriter writer) {
        writer.Write(m_uid.UserID); writer.Write(m_uid.ID); writer.Write(m_prefab); writer.Write(m_owner);
        writer.Write(m_position.x); writer.Write(m_position.y); writer.Write(m_position.z);
        Write(writer, m_floats, writer.Write);
        Write(writer, m_ints, writer.Write);
        Write(writer, m_longs, writer.Write);
        Write(writer, m_strings, writer.Write);
    }

    internal static ZDO Load(BinaryReader reader) {
        var zdo = new ZDO(new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Vector3.zero, reader.ReadInt32(), reader.ReadInt64());
        zdo.m_position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        Read(reader, zdo.m_floats, reader.ReadSingle);
        Read(reader, zdo.m_ints, reader.ReadInt32);
        Read(reader, zdo.m_longs, reader.ReadInt64);
        Read(reader, zdo.m_strings, reader.ReadString);
        return zdo;
    }

    private static void Write<T>(BinaryWriter writer, Dictionary<string, T> values, Action<T> write) {
        writer.Write(values.Count);
        foreach (var pair in values) {
            writer.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static void Read<T>(BinaryReader reader, Dictionary<string, T> values, Func<T> read) {
        for (int count = reader.ReadInt32(); count > 0; count--)
            values[reader.ReadString()] = read();
    }
}

public class ZDOMan {
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan() {
        s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefabHash, s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    /// <summary>
    /// Sends a ZDO to a peer (or to all); every peer's ZDOs already live in this one process.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }

    /// <summary>
    /// Adds the ZDOs of one prefab a batch at a time; true once every ZDO has been looked at.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index) {
        const int batch = 64;
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = m_objectsByID.Values.ToList();
        zdos.AddRange(all.Skip(index).Take(batch).Where(z => z.GetPrefab() == hash));
        index += batch;
        return index >= all.Count;
    }

    public void Save(BinaryWriter writer) {
        writer.Write(m_objectsByID.Count);
        foreach (ZDO zdo in m_objectsByID.Values)
            zdo.Save(writer);
    }

    /// <summary>
    /// Loads the world's saved ZDOs, as written by Save.
    /// </summary>
    public void Load(BinaryReader reader, int version) {
        m_objectsByID.Clear();
        for (int count = reader.ReadInt32(); count > 0; count--) {
            ZDO zdo = ZDO.Load(reader);
            m_objectsByID[zdo.m_uid] = zdo;
            m_nextUid = Math.Max(m_nextUid, zdo.m_uid.ID + 1u);
        }
    }
}

public class ZPackage {
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this() {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public class ZRoutedRpc {
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    /// <summary>
    /// The sender of every call made from this process.
    /// </summary>
    public long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>
    /// A call to the server.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) {
        if (m_functions.TryGetValue(methodName, out Delegate f))
            Deliver(f, m_id, parameters);
    }

    /// <summary>
    /// A call arrives as if sent over the wire: a package is read from its start.
    /// </summary>
    internal static void Deliver(Delegate f, long sender, object[] parameters) {
        object[] args = new object[] { sender }.Concat(parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p)).ToArray();
        f.DynamicInvoke(args);
    }
}

public class ZNetView : MonoBehaviour {
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    /// <summary>
    /// A new instance gets a new ZDO for its prefab, owned by this process.
    /// </summary>
    private void Awake() {
        string prefabName = gameObject.name.Replace("(Clone)", "");
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>
    /// A call to the ZDO's owner.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters) {
        if (m_functions.TryGetValue(method, out Delegate f))
            ZRoutedRpc.Deliver(f, ZRoutedRpc.instance.m_id, parameters);
    }

    public void SetLocalScale(Vector3 scale) {
        transform.localScale = scale;
        if (IsValid())
            m_zdo.Set("scale", scale.x);
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>
    /// How far from the local player the world's zones are loaded.
    /// </summary>
    public float m_activeArea = 128f;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() {
        instance = this;
        m_prefabs.AddRange(GameAssets.Prefabs.Where(p => p.GetComponent<ZNetView>() != null));
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;

    public bool IsAreaReady(Vector3 point) {
        return Player.m_localPlayer == null || Utils.DistanceXZ(point, Player.m_localPlayer.transform.position) < m_activeArea;
    }

    /// <summary>
    /// Destroys a networked instance and its ZDO.
    /// </summary>
    public void Destroy(GameObject go) {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}
