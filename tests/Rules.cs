/*
 * Drives scripted server commands to check how a rescue is refused, asked, accepted, announced,
 * counted and given back, and how the message and day-start helpers build their results. Each test
 * inherits from World a fresh default config, no uses file and no admin list. Set changes one
 * setting and reloads it at once. Run starts a server on first use and returns only the console
 * text printed during that call. Later Run calls in a test keep the same server, so they continue
 * from the earlier state, such as an ask still pending or a tombstone still open.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Hearthbound.Tests;

// The rules and branches that the jobs rest on.
public class Rules : World
{
    /// <summary>
    /// Each row gives an optional setting, one command run after Bob dies and respawns, and the
    /// refusal expected. The optional height is the y at which Bob joins; only the dungeon row sets
    /// it.
    /// </summary>
    [Theory]
    [InlineData("", "leave Bob", "Bob isn't online")]
    [InlineData("MaxMinutesSinceDeath = 1", "wait 61", "This tombstone is too old to bring Bob back")]
    [InlineData("", "move Bob 110 0 110", "Bob is already close by")]
    [InlineData("AllowInDungeons = false", "location Eikthyrnir 100 0 100", "Bob can't be brought into a dungeon", 3500)]
    [InlineData("BossRadius = 80", "location Eikthyrnir 150 400 150", "Bob can't be brought this close to a boss")]
    public void Each_refusal_is_told_to_the_rescuer_and_logged(string setting, string then, string refusal, int height = 0)
    {
        if (setting.Length > 0) Set(setting);
        // The variable step runs before Alice opens the tombstone, so the refusal reflects the
        // state it leaves.
        string seen = Run("join Alice", $"join Bob 100 {height} 100", "die Bob", "spawn Bob", then, "open Alice Bob", "wait 0.1");
        Assert.Contains("Alice sees (centre): " + refusal, seen);
        // One refusal must reach the rescuer as a centre message and also appear as an Info log
        // line naming both players.
        Assert.Contains("[Info   :Hearthbound] Alice tried to bring Bob back: " + refusal, seen);
    }

    [Fact]
    public void The_boss_check_lets_a_rescue_through_until_the_world_is_loaded_and_then_refuses()
    {
        Set("BossRadius = 80");
        Set("BossLocations = Eikthyrnir");
        Start();
        // With ZoneSystem.instance cleared the boss check does not refuse, so the ask goes out. A
        // new ZoneSystem then makes the same check refuse.
        ZoneSystem.instance = null;
        Assert.Contains("Alice sees (centre): Asked Bob...", Run([.. Fallen, "open Alice Bob", "wait 0.1"]));
        new ZoneSystem();
        // Bob declines first so the pending ask ends. The boss spot is about 70.7 units across
        // from (100, 0, 100), inside the radius of 80. The theory row puts it 400 higher and is
        // still refused, so height does not take it out of range.
        Assert.Contains("Alice sees (centre): Bob can't be brought this close to a boss", Run("say Bob !no", "location Eikthyrnir 150 0 150", "close Alice Bob", "open Alice Bob", "wait 0.1"));
    }

    [Fact]
    public void With_RequireCrouch_a_standing_open_hints_once_and_each_crouching_open_is_told_why()
    {
        Set("RequireCrouch = true");
        string seen = Run([.. Fallen, "open Alice Bob", "wait 0.1", "close Alice Bob", "open Alice Bob", "wait 0.1"]);
        // Two standing opens give a single hint, and no ask is sent.
        Assert.Single(Regex.Matches(seen, "Alice sees \\(centre\\): Crouch and open this tombstone to bring Bob here"));
        Assert.DoesNotContain("Asked Bob", seen);
        // Moving Bob beside his tombstone makes each crouched open reach the distance check, so
        // both report it.
        seen = Run("move Bob 100 0 100", "crouch Alice", "close Alice Bob", "open Alice Bob", "wait 0.1", "close Alice Bob", "open Alice Bob", "wait 0.1");
        Assert.Equal(2, Regex.Matches(seen, "Alice sees \\(centre\\): Bob is already close by").Count);
    }

    [Fact]
    public void An_ask_is_accepted_by_crouching_from_standing_and_declined_by_chat_or_by_time()
    {
        Set("AcceptSeconds = 5");
        // Bob is already crouching when asked, so he does not accept: accepting needs a move from
        // standing to crouching, as at the end of this test.
        string seen = Run([.. Fallen, "crouch Bob", "open Alice Bob", "wait 1"]);
        Assert.Contains("Asked Bob...", seen);
        Assert.DoesNotContain("on the way", seen);
        Assert.Contains("Alice sees (centre): Bob didn't accept", Run("say Bob !no", "wait 0.1"));
        // Waiting 6 seconds passes AcceptSeconds = 5, so the ask lapses.
        Assert.Contains("Alice sees (centre): Bob didn't accept", Run("close Alice Bob", "open Alice Bob", "wait 6"));
        Assert.Contains("Alice sees (centre): Bob is on the way", Run("close Alice Bob", "open Alice Bob", "wait 0.1", "stand Bob", "wait 0.1", "crouch Bob", "wait 0.1"));
    }

    [Fact]
    public void An_answer_in_chat_is_read_before_the_recall_command()
    {
        Set("SelfRecall = true");
        Set("RecallCommand = !yes");
        // The recall command is set to the same text as the accept answer. While an ask is
        // pending, "!yes" must be taken as the answer, and the recall reply must never appear.
        string seen = Run([.. Fallen, "open Alice Bob", "wait 0.1", "say Bob !yes", "wait 4"]);
        Assert.Contains("Bob sees (centre): Alice brought you back to your tombstone", seen);
        Assert.DoesNotContain("Back to your tombstone", seen);
    }

    [Fact]
    public void Without_asking_the_rescue_is_told_where_MessagePlace_says_to_all_with_AnnounceToAll_and_unlogged_with_LogEachRez_off()
    {
        Set("AskFirst = false");
        Set("CountdownSeconds = 0");
        Set("AnnounceToAll = true");
        Set("MessagePlace = TopLeft");
        Set("LogEachRez = false");
        string seen = Run([.. Fallen, "join Carol", "open Alice Bob", "wait 0.1"]);
        // With no ask and no countdown the teleport comes in the same wait. After this first use
        // of the day, the default cap leaves "2 more today".
        Assert.Contains("Alice sees (top left): Bob is on the way. 2 more today\nBob teleported to (100, 0.5, 100)\n", seen);
        Assert.Contains("Carol sees (top left): Alice brought Bob back to their tombstone", seen);
        Assert.DoesNotContain("Asked", seen);
        // The per-rescue log line contains "back to their tombstone at", so its absence shows
        // LogEachRez = false took effect.
        Assert.DoesNotContain("back to their tombstone at", seen);
    }

    [Fact]
    public void Messages_fill_every_placeholder_and_left_only_with_a_player_and_a_cap()
    {
        long bob = Server.PlayerId("Bob");
        // One recorded use makes {left} read "2 more today" under the default cap.
        Rez.Uses(bob).Add(DateTime.UtcNow);
        Set("Done = {rescuer}|{player}|{minutes}|{seconds}|{left}|{yes}|{no}");
        Assert.Equal("Alice|Bob|5|7|2 more today|!yes|!no", Rez.Say(Plugin.MsgDone, "Alice", "Bob", 5, bob, 7));
        // Without a player id, {left} is empty and the number placeholders become 0.
        Assert.Equal("Alice|Bob|0|0||!yes|!no", Rez.Say(Plugin.MsgDone, "Alice", "Bob"));
        Set("MaxPerDay = 0");
        Assert.Equal("Alice|Bob|0|0||!yes|!no", Rez.Say(Plugin.MsgDone, "Alice", "Bob", 0, bob));
    }

    [Fact]
    public void A_cooldown_shows_its_minutes_rounded_up()
    {
        Set("CooldownMinutes = 30");
        // The uses file holds one "id ticks" line per player. A use 12.5 minutes ago under a
        // 30-minute cooldown leaves 17.5, shown rounded up as 18.
        File.WriteAllText(Plugin.UsesFile, $"{Server.PlayerId("Bob")} {DateTime.UtcNow.AddMinutes(-12.5).Ticks}\n");
        Assert.Contains("Alice sees (centre): Bob can be brought back again in 18 min", Run([.. Fallen, "open Alice Bob", "wait 0.1"]));
    }

    [Fact]
    public void A_rescuer_has_a_daily_cap_of_their_own()
    {
        Set("AskFirst = false");
        Set("RescuerMaxPerDay = 1");
        // The Bob rescue uses Alice's only daily rescue, so the Carol rescue is refused.
        string seen = Run([.. Fallen, "join Carol 0 0 100", "die Carol", "spawn Carol", "open Alice Bob", "open Alice Carol", "wait 0.1"]);
        Assert.Contains("Alice sees (centre): You've brought back as many players as you can today", seen);
    }

    [Fact]
    public void Admins_skip_the_limits_and_nothing_else()
    {
        File.WriteAllText("adminlist.txt", "Alice\n");
        // This one-minute-old use is the kind of limit that an admin rescue skips.
        File.WriteAllText(Plugin.UsesFile, $"{Server.PlayerId("Bob")} {DateTime.UtcNow.AddMinutes(-1).Ticks}\n");
        Set("AskFirst = false");
        Set("CountdownSeconds = 0");
        string seen = Run([.. Fallen, "open Alice Bob", "wait 0.1", "close Alice Bob", "open Alice Bob", "wait 0.1"]);
        Assert.Contains("Bob teleported to (100, 0.5, 100)", seen);
        // Being already close by is not a limit, so it still refuses an admin.
        Assert.Contains("Alice sees (centre): Bob is already close by", seen);
    }

    [Fact]
    public void A_rescue_is_given_back_when_the_player_leaves_or_never_arrives()
    {
        Set("AskFirst = false");
        long bob = Server.PlayerId("Bob"), alice = Server.PlayerId("Alice");
        // Bob leaves during the wait, so the rescue is dropped and his use is removed.
        string seen = Run([.. Fallen, "open Alice Bob", "wait 1", "leave Bob", "wait 3"]);
        Assert.Contains("Bob wasn't brought back (left the game, or the tombstone is gone); that one doesn't count", seen);
        Assert.Empty(Rez.Uses(bob));
        // Bob is teleported but then moved away. After 31 seconds without arriving, both his use
        // and Alice's rescue are removed.
        seen = Run("join Bob", "close Alice Bob", "open Alice Bob", "wait 4", "move Bob 0 0 0", "wait 31");
        Assert.Contains("Bob teleported to (100, 0.5, 100)", seen);
        Assert.Contains("Bob didn't arrive at their tombstone; that one doesn't count", seen);
        Assert.Empty(Rez.Uses(bob));
        Assert.Empty(Rez.Rescues(alice));
    }

    [Fact]
    public void The_uses_file_keeps_a_day_of_uses_and_rescues_and_reads_a_file_without_rescues()
    {
        long bob = Server.PlayerId("Bob"), alice = Server.PlayerId("Alice");
        long hour = DateTime.UtcNow.AddHours(-1).Ticks, old = DateTime.UtcNow.AddHours(-25).Ticks;
        // Bob has a 25-hour-old use and a 1-hour-old use. An "r" line records Alice's rescue.
        // Player 7 has only a stale use.
        File.WriteAllLines(Plugin.UsesFile, [$"{bob} {old} {hour}", $"r {alice} {hour}", $"7 {old}"]);
        Rez.ForgetUses();
        Assert.Single(Rez.Uses(bob));
        Assert.Single(Rez.Rescues(alice));
        // The "r" line counts as a rescue, never as a use of Alice's.
        Assert.Empty(Rez.Uses(alice));
        Set("AskFirst = false");
        Run([.. Fallen, "open Alice Bob", "wait 0.1"]);
        string[] lines = File.ReadAllLines(Plugin.UsesFile);
        // Player 7's line is dropped because nothing remains within the day. Bob's stale use is
        // gone, and both lines gain the new entry after the hour-old one.
        Assert.Equal(2, lines.Length);
        Assert.StartsWith($"{bob} {hour} ", lines[0]);
        Assert.StartsWith($"r {alice} {hour} ", lines[1]);
    }

    [Fact]
    public void The_day_starts_24_hours_back_or_at_the_last_reset_time()
    {
        foreach (string text in new[] { "", "25:99" })
        {
            Set("DailyResetTime = " + text);
            // An empty or unreadable time falls back to exactly 24 hours back; 5 seconds allow for
            // timing.
            Assert.InRange(Rez.DayStart(), DateTime.UtcNow.AddHours(-24).AddSeconds(-5), DateTime.UtcNow.AddHours(-24));
        }
        foreach (int minutes in new[] { -30, 30 })
        {
            // A reset 30 minutes ago gives today's time. One 30 minutes ahead gives yesterday's,
            // about 23.5 hours back. Seconds are dropped so the config value matches exactly.
            TimeSpan at = DateTime.Now.AddMinutes(minutes).TimeOfDay;
            at = new TimeSpan(at.Hours, at.Minutes, 0);
            Set($"DailyResetTime = {at:hh\\:mm}");
            DateTime start = Rez.DayStart();
            Assert.InRange(start, DateTime.UtcNow.AddHours(-24), DateTime.UtcNow);
            Assert.Equal(at, start.ToLocalTime().TimeOfDay);
        }
    }
}
