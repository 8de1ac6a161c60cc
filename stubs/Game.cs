// Stand-in for the game's own assembly (its network, world objects, chat RPCs, scene and zones):
// only the members the plug-in calls, and those the server stand-in in stubs/server needs to build
// the world. Packages really carry values, the deserializers really apply them, and routed calls
// are handed to the server stand-in's clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same text gives the same number on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(byte[] data) : this(new MemoryStream(data)) { }

    private ZPackage(MemoryStream stream)
    {
        this.stream = stream;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }
    public void Write(ZPackage package) { byte[] data = package.GetArray(); writer.Write(data.Length); writer.Write(data); }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(reader.ReadBytes(reader.ReadInt32()));
}

public struct ZDOID
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }

    public static ZDOID None => default;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int prefab;
    private long owner;
    private Vector3 position;
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();

    public ZDO(ZDOID uid, int prefab, Vector3 position) { m_uid = uid; this.prefab = prefab; this.position = position; }

    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 at) => position = at;

    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value;

    // A change from a client: its owner, the position, then the ints, longs and strings it sets,
    // each list led by its count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        owner = pkg.ReadLong();
        position = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) strings[pkg.ReadInt()] = pkg.ReadString();
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static uint lastId;                 // ids are never reused within the process
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        // Every object gets user id 1 here, where the game uses its own session id, so only the
        // counter tells objects apart.
        var zdo = new ZDO(new ZDOID(1, ++lastId), prefabHash, position);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Walks the objects in the order they were made, 32 a call, adding those of the prefab to the
    // list; true once all have been walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = objects.Values.OrderBy(z => z.m_uid.m_id).ToList();
        for (int end = Math.Min(index + 32, all.Count); index < end; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID;
}

// A list of ids read from a file, one a line.
public class SyncedList
{
    private readonly HashSet<string> ids;

    public SyncedList(string path)
    {
        ids = new HashSet<string>(File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0) : Enumerable.Empty<string>());
    }

    public bool Contains(string id) => ids.Contains(id);
}

public class ZNet
{
    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly SyncedList m_adminList = new SyncedList("adminlist.txt");
    public double m_netTime = 2040;             // the world's clock, in seconds
    private readonly bool isServer;

    public ZNet(bool isServer) { instance = this; this.isServer = isServer; }

    public bool IsServer() => isServer;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public bool ListContainsId(SyncedList list, string id) => list.Contains(id);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    // The stand-in's network: each call is handed here, to reach the target peer's client.
    public Action<RoutedRPCData> m_send;

    public ZRoutedRpc() { instance = this; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_targetPeerID = targetPeerID, m_methodHash = methodName.GetStableHashCode() };
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int i: data.m_parameters.Write(i); break;
                case long l: data.m_parameters.Write(l); break;
                case bool b: data.m_parameters.Write(b); break;
                case string s: data.m_parameters.Write(s); break;
                case Vector3 v: data.m_parameters.Write(v); break;
                case Quaternion q: data.m_parameters.Write(q); break;
                default: throw new ArgumentException("Can't send a " + p?.GetType().Name);
            }
        }
        m_send?.Invoke(data);
    }

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deserialize(ZPackage pkg)
        {
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    public ZNetScene() { instance = this; }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class Player : MonoBehaviour
{
    public static readonly int s_crouching = "crouching".GetStableHashCode();
    public GameObject m_tombstone;
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ZoneLocation
{
    public string m_prefabName;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public ZoneSystem() { instance = this; }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }
}
