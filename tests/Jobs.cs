/*
 * Each test feeds command lines, lets frames pass with wait, and matches the printed lines, which
 * hold what clients were shown, where bodies moved and what the plug-in logged. The expected texts
 * rely on default settings of three rescues a day, asking first, and a landing half a unit above
 * the tombstone.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Hearthbound.Tests;

// One test for each of the plug-in's jobs, run through the server stand-in.
public class Jobs : World
{
    [Fact]
    public void It_loads_and_writes_every_setting_with_its_description_and_default()
    {
        Assert.Contains("[Info   :Hearthbound] Hearthbound 1.0.0 loaded", Loaded);
        string file = File.ReadAllText(ConfigPath);
        // Counts static non-public fields of a ConfigEntry type; the pattern needs one four-line
        // block per setting, so a setting kept another way or written without its description
        // makes the counts differ.
        int settings = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Count(f => f.FieldType.Name.StartsWith("ConfigEntry"));
        Assert.Equal(settings, Regex.Matches(file, @"^## .+\n# Setting type: \w+\n# Default value: .*\n\w+ = .*$", RegexOptions.Multiline).Count);
        Assert.Contains("## Let players bring fallen friends back to their tombstones\n# Setting type: Boolean\n# Default value: true\nEnabled = true\n", file);
    }

    [Fact]
    public void An_edit_to_the_config_file_is_reloaded_and_governs_what_follows()
    {
        string seen = Run("wait 0.1");
        // The replacement matches only the line as written with its default, so if that default is
        // not 3 the file stays the same and the loop below gives up after 50 passes of 100 ms
        // each.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("\nMaxPerDay = 3\n", "\nMaxPerDay = 1\n"));
        for (int i = 0; i < 50 && Plugin.MaxPerDay.Value != 1; i++)
        {
            Thread.Sleep(100);
            seen += Run("wait 0.2");
        }
        Assert.Contains("[Info   :Hearthbound] Settings reloaded", seen);
        // One rescue against a cap of 1 leaves 1 minus 1 = 0 more today.
        Assert.Contains("Alice sees (centre): Bob is on the way. 0 more today", Run([.. Fallen, "open Alice Bob", "wait 0.1", "crouch Bob", "wait 0.1"]));
    }

    [Fact]
    public void A_rescuer_opens_a_tombstone_and_the_fallen_friend_accepts_and_is_brought_back()
    {
        string seen = Run([.. Fallen, "open Alice Bob", "wait 1", "crouch Bob", "wait 5"]);
        // The 5 seconds after Bob crouches hold a 3, 2, 1 countdown and the teleport to the
        // tombstone at (100, 0, 100) raised by 0.5; reload lines are dropped because they may come
        // at any frame.
        Assert.Equal(new[] {
            "Alice joined", "Alice spawned at (0, 0, 0)", "Bob joined", "Bob spawned at (100, 0, 100)",
            "Bob died; their tombstone is at (100, 0, 100)", "Bob spawned at (0, 0, 0)",
            "Bob sees (centre): Alice can bring you to your tombstone. Crouch or type !yes to accept",
            "Alice sees (centre): Asked Bob...",
            "Alice sees (centre): Bob is on the way. 2 more today",
            "Bob sees (centre): Taking you to your tombstone in 3...",
            "Bob sees (centre): Taking you to your tombstone in 2...",
            "Bob sees (centre): Taking you to your tombstone in 1...",
            "Bob teleported to (100, 0.5, 100)",
            "Bob sees (centre): Alice brought you back to your tombstone",
            "[Info   :Hearthbound] Alice brought Bob back to their tombstone at (100, 100)",
        }, seen.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Where(l => !l.Contains("Settings reloaded")));
    }

    [Fact]
    public void A_refusal_is_told_once_per_tombstone_and_logged_each_time()
    {
        // Opening the same tombstone twice tells Alice the reason once but logs both tries.
        string seen = Run("join Alice", "join Bob 100 0 100", "die Bob", "open Alice Bob", "wait 0.1", "close Alice Bob", "open Alice Bob", "wait 0.1");
        Assert.Single(Regex.Matches(seen, "Alice sees \\(centre\\): Bob hasn't respawned yet"));
        Assert.Equal(2, Regex.Matches(seen, "Alice tried to bring Bob back: Bob hasn't respawned yet").Count);
    }

    [Fact]
    public void The_daily_cap_holds_across_a_restart()
    {
        // With no asking and no cooldown, the second attempt can be refused only for the cap.
        Set("AskFirst = false");
        Set("CooldownMinutes = 0");
        Set("MaxPerDay = 1");
        Assert.Contains("Bob teleported", Run([.. Fallen, "open Alice Bob", "wait 4"]));
        Start();
        Assert.Contains("Alice sees (centre): Bob has been brought back too many times today", Run([.. Fallen, "open Alice Bob", "wait 0.1"]));
    }

    [Fact]
    public void A_player_calls_themselves_back_to_their_newest_tombstone()
    {
        Set("SelfRecall = true");
        // Bob dies at (50, 0, 50) and then at (200, 0, 200), so the later tombstone is the target;
        // one recall out of 3 a day leaves 2.
        string seen = Run("join Bob 50 0 50", "say Bob !recall", "wait 1", "die Bob", "wait 1", "spawn Bob 200 0 200", "die Bob", "spawn Bob", "wait 3", "shout Bob !recall", "wait 4");
        Assert.Contains("Bob sees (centre): You don't have a tombstone", seen);
        Assert.Contains("Bob teleported to (200, 0.5, 200)", seen);
        Assert.Contains("Bob sees (centre): Back to your tombstone. 2 more today", seen);
    }
}
