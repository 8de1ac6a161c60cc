// Stand-in for the game's dedicated server with the BepInEx loader. It loads the plug-in as BepInEx
// and Unity do, builds the world the plug-in reads, and plays the players' clients from commands
// read one a line (README.md lists them). Everything a client is sent is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public class Server
{
    private static Component plugin;
    private static MethodInfo update;
    private static long frames;
    private static long lastUid = 1000;
    private static readonly int crouching = 438569 + Player.s_crouching;    // where a character's crouch is kept

    private readonly Dictionary<string, ZNetPeer> players = new Dictionary<string, ZNetPeer>();
    private readonly string tombstone;

    public static void Main()
    {
        var server = new Server();
        string line;
        while ((line = Console.ReadLine()) != null) server.Run(line);
    }

    // As BepInEx does, once a process: the plug-in's class is found in its assembly and added to
    // a GameObject, which runs its Awake.
    public static Component LoadPlugin()
    {
        if (plugin != null) return plugin;
        Type type = Assembly.Load("Hearthbound").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        plugin = new GameObject("BepInEx_Manager").AddComponent(type);
        update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return plugin;
    }

    public Server()
    {
        LoadPlugin();
        new ZNet(true);
        new ZDOMan();
        new ZoneSystem();
        new ZRoutedRpc().m_send = Receive;
        var player = new GameObject("Player");
        player.AddComponent<Player>().m_tombstone = new GameObject(tombstone = "Player_tombstone");
        new ZNetScene().m_namedPrefabs[player.name] = player;
        Wait(0.1f);                             // the world's first frame, before anyone joins
    }

    public void Run(string line)
    {
        string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            string command = words[0].ToLowerInvariant();
            switch (command)
            {
                case "join": Join(words[1], At(words, 2)); break;
                case "leave": Leave(Peer(words[1])); break;
                case "spawn": Spawn(Peer(words[1]), At(words, 2)); break;
                case "move": Body(Peer(words[1])).SetPosition(At(words, 2)); break;
                case "crouch": Body(Peer(words[1])).Set(crouching, 1); break;
                case "stand": Body(Peer(words[1])).Set(crouching, 0); break;
                case "die": Die(Peer(words[1])); break;
                case "open": Open(Peer(words[1]), words[2], 1); break;
                case "close": Open(Peer(words[1]), words[2], 0); break;
                case "say": Chat(Peer(words[1]), string.Join(" ", words.Skip(2)), false); break;
                case "shout": Chat(Peer(words[1]), string.Join(" ", words.Skip(2)), true); break;
                case "location": Location(words[1], At(words, 2)); break;
                case "wait": Wait(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                default: Console.WriteLine("Unknown command: " + words[0]); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Console.WriteLine($"Can't do \"{line.Trim()}\": {e.Message}");
        }
    }

    private static Vector3 At(string[] words, int from) => words.Length < from + 3 ? new Vector3(0, 0, 0) :
        new Vector3(float.Parse(words[from], CultureInfo.InvariantCulture), float.Parse(words[from + 1], CultureInfo.InvariantCulture), float.Parse(words[from + 2], CultureInfo.InvariantCulture));

    private ZNetPeer Peer(string name) =>
        players.TryGetValue(name, out ZNetPeer peer) ? peer : throw new ArgumentException(name + " isn't here");

    private static ZDO Body(ZNetPeer peer) =>
        ZDOMan.instance.GetZDO(peer.m_characterID) ?? throw new ArgumentException(peer.m_playerName + " has no character");

    private void Join(string name, Vector3 at)
    {
        if (players.ContainsKey(name)) throw new ArgumentException(name + " is here already");
        // The same name is the same player on every run; the connection gets a number of its own.
        var peer = new ZNetPeer { m_uid = ++lastUid, m_playerName = name, m_playerID = PlayerId(name), m_socket = new Socket(name) };
        players[name] = peer;
        ZNet.instance.m_peers.Add(peer);
        Console.WriteLine($"{name} joined");
        Spawn(peer, at);
    }

    public static long PlayerId(string name) => 1 + (uint)name.GetStableHashCode();

    private void Leave(ZNetPeer peer)
    {
        players.Remove(peer.m_playerName);
        ZNet.instance.m_peers.Remove(peer);
        ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (body != null) ZDOMan.instance.DestroyZDO(body);
        Console.WriteLine($"{peer.m_playerName} left");
    }

    private static void Spawn(ZNetPeer peer, Vector3 at)
    {
        if (ZDOMan.instance.GetZDO(peer.m_characterID) != null) throw new ArgumentException(peer.m_playerName + " is alive");
        ZDO body = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        body.Set(ZDOVars.s_playerID, peer.m_playerID);
        peer.m_characterID = body.m_uid;
        Console.WriteLine($"{peer.m_playerName} spawned at {at}");
    }

    private void Die(ZNetPeer peer)
    {
        ZDO body = Body(peer);
        ZDO tomb = ZDOMan.instance.CreateNewZDO(body.GetPosition(), tombstone.GetStableHashCode());
        tomb.Set(ZDOVars.s_owner, peer.m_playerID);
        tomb.Set(ZDOVars.s_ownerName, peer.m_playerName);
        tomb.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
        ZDOMan.instance.DestroyZDO(body);
        peer.m_characterID = ZDOID.None;
        Console.WriteLine($"{peer.m_playerName} died; their tombstone is at {tomb.GetPosition()}");
    }

    // The opener's client sends the tombstone's in-use flag as a change that it owns.
    private void Open(ZNetPeer peer, string owner, int inUse)
    {
        var found = new List<ZDO>();
        int index = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(tombstone, found, ref index)) { }
        ZDO tomb = found.Where(z => z.GetLong(ZDOVars.s_owner) == PlayerId(owner)).OrderBy(z => z.GetLong(ZDOVars.s_timeOfDeath)).LastOrDefault()
            ?? throw new ArgumentException(owner + " has no tombstone");
        var pkg = new ZPackage();
        pkg.Write(peer.m_uid);
        pkg.Write(tomb.GetPosition());
        pkg.Write(1);
        pkg.Write(ZDOVars.s_inUse);
        pkg.Write(inUse);
        pkg.Write(0);
        pkg.Write(0);
        // The change goes straight into the tombstone object; nothing is sent over a network or to
        // any other client.
        tomb.Deserialize(new ZPackage(pkg.GetArray()));
    }

    // The speaker's client sends the chat line as a routed call to everyone: [Int][String name]
    // [String id][String text], led by the position when shouted.
    private static void Chat(ZNetPeer peer, string text, bool shout)
    {
        var call = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = peer.m_uid, m_methodHash = (shout ? "ChatMessage" : "Say").GetStableHashCode() };
        if (shout) call.m_parameters.Write(Body(peer).GetPosition());
        call.m_parameters.Write(shout ? 2 : 1);
        call.m_parameters.Write(peer.m_playerName);
        call.m_parameters.Write(peer.m_playerID.ToString());
        call.m_parameters.Write(text);
        var pkg = new ZPackage();
        call.Serialize(pkg);
        // The call is only deserialized here and then dropped: no peer receives it, unlike the
        // game's server, which routes each call on to its targets.
        new ZRoutedRpc.RoutedRPCData().Deserialize(new ZPackage(pkg.GetArray()));
        Console.WriteLine($"{peer.m_playerName} {(shout ? "shouts" : "says")}: {text}");
    }

    private static void Location(string prefab, Vector3 at)
    {
        var zone = new Vector2i((int)Math.Floor(at.x / 64), (int)Math.Floor(at.z / 64));
        ZoneSystem.instance.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = new ZoneLocation { m_prefabName = prefab }, m_position = at };
    }

    // Frames of a tenth of a second, each moving both clocks and calling the plug-in's Update.
    private static void Wait(float seconds)
    {
        for (int i = (int)Math.Round(seconds * 10); i > 0; i--)
        {
            // Both clocks advance a fixed 0.1 s a frame whatever the real time taken, whereas the
            // engine's Time.time follows the real length of each frame.
            Time.time = ++frames / 10f;
            ZNet.instance.m_netTime += 0.1;
            update.Invoke(plugin, null);
        }
    }

    // What a player's client does with a call sent to it.
    private static void Receive(ZRoutedRpc.RoutedRPCData call)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(call.m_targetPeerID);
        if (peer == null) return;
        var pkg = new ZPackage(call.m_parameters.GetArray());
        // Only these two calls are acted on; a call with any other method hash is ignored, where a
        // client runs whatever handler is registered for that hash.
        if (call.m_methodHash == "ShowMessage".GetStableHashCode())
        {
            string place = pkg.ReadInt() == 1 ? "top left" : "centre";
            Console.WriteLine($"{peer.m_playerName} sees ({place}): {pkg.ReadString()}");
        }
        else if (call.m_methodHash == "RPC_TeleportPlayer".GetStableHashCode())
        {
            Vector3 to = pkg.ReadVector3();
            ZDOMan.instance.GetZDO(peer.m_characterID)?.SetPosition(to);
            Console.WriteLine($"{peer.m_playerName} teleported to {to}");
        }
    }

    private sealed class Socket : ISocket
    {
        private readonly string host;

        public Socket(string host) { this.host = host; }

        public string GetHostName() => host;
    }
}
