using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hearthbound.Tests;

// The plug-in is loaded once for the process, as the server does. Each test then starts with the
// default settings, no uses and no admins, and runs the server's commands on a world of its own;
// what reaches the console (the clients' messages and teleports, the log) is read back.
public abstract class World
{
    protected static readonly string Loaded;                  // what was printed while the plug-in loaded
    private static readonly BaseUnityPlugin plugin;
    private static readonly string defaults;
    private readonly StringWriter output = new StringWriter();
    private Server server;

    static World()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("hearthbound").FullName);
        var load = new StringWriter();
        Console.SetOut(load);
        plugin = (BaseUnityPlugin)Server.LoadPlugin();
        Loaded = load.ToString();
        defaults = File.ReadAllText(ConfigPath);
    }

    protected World()
    {
        Console.SetOut(output);
        File.WriteAllText(ConfigPath, defaults);
        plugin.Config.Reload();
        File.Delete(Plugin.UsesFile);
        File.Delete("adminlist.txt");
        Rez.ForgetUses();
    }

    protected static string ConfigPath => plugin.Config.ConfigFilePath;

    protected static readonly string[] Fallen = { "join Alice", "join Bob 100 0 100", "die Bob", "spawn Bob" };

    // A line of the config file, as a user edits it, read in at once.
    protected static void Set(string setting)
    {
        string key = setting.Split('=')[0].Trim();
        File.WriteAllText(ConfigPath, Regex.Replace(File.ReadAllText(ConfigPath), $"^{key} = .*$", setting, RegexOptions.Multiline));
        plugin.Config.Reload();
    }

    // The server starts (again): a new world, the counts read from the uses file.
    protected void Start()
    {
        Rez.ForgetUses();
        server = new Server();
    }

    protected string Run(params string[] lines)
    {
        if (server == null) Start();
        int from = output.GetStringBuilder().Length;
        foreach (string line in lines) server.Run(line);
        return output.ToString().Substring(from);
    }
}
