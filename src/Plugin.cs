/*
 * Loads the plugin's settings and keeps them current while the game runs. Awake binds every
 * setting into a static ConfigEntry field that code elsewhere reads. It then sets the log and
 * uses-file paths, applies this assembly's Harmony patches and starts watching the config file.
 * Watcher events fire off the main thread and only raise a volatile flag. Each frame, Update turns
 * that flag into a delayed reload, then calls Rez.Update. The static fields stay null until Awake
 * has run.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Hearthbound
{
    /// <summary>
    /// BepInEx creates this component and calls Awake once at load. GUID, NAME and VERSION identify
    /// it to the plugin loader.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID is also the Harmony instance id used in Awake, so patches applied by this plugin
        /// are grouped under the same id.
        /// </summary>
        public const string GUID = "com.selbedor.hearthbound";
        public const string NAME = "Hearthbound";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// These entries are shared through static fields so other classes can read .Value
        /// directly. After a reload, .Value returns the newly read setting without rebinding.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Place> MessagePlace;
        internal static ConfigEntry<int> CountdownSeconds;
        internal static ConfigEntry<string> AcceptCommand;
        internal static ConfigEntry<string> DeclineCommand;
        internal static ConfigEntry<string> DailyResetTime;
        internal static ConfigEntry<bool> AcceptByCrouch;
        internal static ConfigEntry<bool> RequireCrouch;
        internal static ConfigEntry<bool> AskFirst;
        internal static ConfigEntry<bool> ShowHint;
        internal static ConfigEntry<bool> AnnounceToAll;
        internal static ConfigEntry<bool> AllowInDungeons;
        internal static ConfigEntry<bool> AdminsNoLimits;
        internal static ConfigEntry<bool> SelfRecall;
        internal static ConfigEntry<int> MaxMinutesSinceDeath;
        internal static ConfigEntry<int> CooldownMinutes;
        internal static ConfigEntry<int> MaxPerDay;
        internal static ConfigEntry<int> AcceptSeconds;
        internal static ConfigEntry<int> RescuerCooldownMinutes;
        internal static ConfigEntry<int> RescuerMaxPerDay;
        internal static ConfigEntry<float> MinDistance;
        internal static ConfigEntry<float> BossRadius;
        internal static ConfigEntry<string> BossLocations;
        internal static ConfigEntry<string> RecallCommand;
        internal static ConfigEntry<string> MsgBrought;
        internal static ConfigEntry<string> MsgDone;
        internal static ConfigEntry<string> MsgAnnounce;
        internal static ConfigEntry<string> MsgHint;
        internal static ConfigEntry<string> MsgAsk;
        internal static ConfigEntry<string> MsgAskSent;
        internal static ConfigEntry<string> MsgDeclined;
        internal static ConfigEntry<string> MsgCooldown;
        internal static ConfigEntry<string> MsgNoneLeft;
        internal static ConfigEntry<string> MsgOffline;
        internal static ConfigEntry<string> MsgNotBack;
        internal static ConfigEntry<string> MsgTooLate;
        internal static ConfigEntry<string> MsgAlreadyThere;
        internal static ConfigEntry<string> MsgDungeon;
        internal static ConfigEntry<string> MsgBoss;
        internal static ConfigEntry<string> MsgRescuerCooldown;
        internal static ConfigEntry<string> MsgRescuerNoneLeft;
        internal static ConfigEntry<string> MsgRecalled;
        internal static ConfigEntry<string> MsgNoTombstone;
        internal static ConfigEntry<string> MsgCountdown;
        internal static ConfigEntry<bool> LogEachRez;
        /// <summary>
        /// Set in Awake to a file beside the config file. It is null until then.
        /// </summary>
        internal static string UsesFile;
        /// <summary>
        /// Exposes this plugin's logger to static code elsewhere. It is assigned in Awake, so it is
        /// null before that.
        /// </summary>
        internal static ManualLogSource Logs;

        // watching the config file, so edits apply without a restart
        private FileSystemWatcher watcher;
        /// <summary>
        /// Written by FileSystemWatcher handlers on worker threads and read in Update on Unity's
        /// main thread. volatile makes the main thread see the write.
        /// </summary>
        private volatile bool changed;
        /// <summary>
        /// 0 means no reload is pending. Otherwise it holds the Time.time at which the reload
        /// becomes due.
        /// </summary>
        private float reloadAt;

        private void Awake()
        {
            // on top, so users and admins see it before anything else
            Enabled = Config.Bind("General", "Enabled", true,
                "Let players bring fallen friends back to their tombstones");

            // Bind returns the value already in the file if there is one. Otherwise it uses the
            // default given here and records the description for the file.
            RequireCrouch = Config.Bind("Rez", "RequireCrouch", false,
                "The rescuer has to crouch while opening the tombstone (E). Off: just opening a friend's tombstone is enough");
            CooldownMinutes = Config.Bind("Rez", "CooldownMinutes", 10,
                "Minutes before the same player can be brought back again (0 = no cooldown)");
            MaxPerDay = Config.Bind("Rez", "MaxPerDay", 3,
                "Times one player can be brought back in 24 hours (0 = no limit). Kept across restarts");
            MaxMinutesSinceDeath = Config.Bind("Rez", "MaxMinutesSinceDeath", 30,
                "Only for tombstones at most this many minutes old (0 = any age)");
            MinDistance = Config.Bind("Rez", "MinDistance", 30f,
                "Nothing happens if the fallen player is already this close to their tombstone (meters)");
            AskFirst = Config.Bind("Rez", "AskFirst", true,
                "The fallen player is asked first and accepts by crouching within AcceptSeconds; doing nothing says no. Off: they're brought right away");
            AcceptSeconds = Config.Bind("Rez", "AcceptSeconds", 20,
                "How long the fallen player has to accept, when AskFirst is on");
            AcceptByCrouch = Config.Bind("Rez", "AcceptByCrouch", true,
                "The fallen player can accept by crouching");
            AcceptCommand = Config.Bind("Rez", "AcceptCommand", "!yes",
                "Or by typing this in chat (empty = off)");
            DeclineCommand = Config.Bind("Rez", "DeclineCommand", "!no",
                "Typing this in chat says no right away (empty = off; doing nothing also says no)");
            CountdownSeconds = Config.Bind("Rez", "CountdownSeconds", 3,
                "Seconds of \"taking you there in 3...\" before the teleport, so nobody is pulled away mid-step (0 = right away)");
            // Kept as free text. Only the description here defines its format; empty is the
            // default.
            DailyResetTime = Config.Bind("Rez", "DailyResetTime", "",
                "When the daily limits start over, as a time of day on the server's clock (e.g. \"00:00\" or \"06:00\"). Empty: each use counts for 24 hours from when it happened");
            ShowHint = Config.Bind("Rez", "ShowHint", true,
                "With RequireCrouch on: opening a friend's tombstone without crouching shows how to bring them back");
            AnnounceToAll = Config.Bind("Rez", "AnnounceToAll", false,
                "Tell everyone on the server when someone is brought back");

            RescuerCooldownMinutes = Config.Bind("Rescuers", "RescuerCooldownMinutes", 0,
                "Minutes before the same player can bring someone back again (0 = no cooldown)");
            RescuerMaxPerDay = Config.Bind("Rescuers", "RescuerMaxPerDay", 6,
                "Times one player can bring others back in 24 hours (0 = no limit). Kept across restarts");
            AdminsNoLimits = Config.Bind("Rescuers", "AdminsNoLimits", true,
                "Cooldowns and daily limits don't apply when the rescuer or the fallen player is a server admin (adminlist.txt)");

            AllowInDungeons = Config.Bind("Places", "AllowInDungeons", true,
                "Allow bringing players to a tombstone inside a dungeon, crypt, cave or other interior");
            // A float distance where 0 disables the check, so the default allows rescues anywhere
            // until an admin sets a radius.
            BossRadius = Config.Bind("Places", "BossRadius", 0f,
                "No bringing players to a tombstone this close to a boss (meters). 0 = off, rescues allowed anywhere; 80 keeps them out of every boss arena");
            // One comma-separated string rather than a list. Each entry must match the game's
            // location name exactly for BossRadius to use it.
            BossLocations = Config.Bind("Places", "BossLocations",
                "Eikthyrnir, GDKing, Bonemass, Dragonqueen, GoblinKing, Mistlands_DvergrBossEntrance1, FaderLocation, DN_Bossroom",
                "Which bosses BossRadius keeps rescues away from, by the game's name for each boss's place, comma separated. Remove one to allow rescues near that boss. Eikthyrnir = Eikthyr, GDKing = The Elder, Bonemass = Bonemass, Dragonqueen = Moder, GoblinKing = Yagluth, Mistlands_DvergrBossEntrance1 = The Seeker Queen, FaderLocation = Fader, DN_Bossroom = the Deep North boss");

            SelfRecall = Config.Bind("Recall", "SelfRecall", false,
                "Players can call themselves back to their newest tombstone by typing RecallCommand in chat. Counts toward the same cooldown and daily limit as being brought back, and the same places and age rules apply");
            RecallCommand = Config.Bind("Recall", "RecallCommand", "!recall",
                "What to type in chat (not starting with /, which the game keeps to itself)");

            // on top, so it's the first thing people edit
            MessagePlace = Config.Bind("Messages", "MessagePlace", Place.Center,
                "Where players see these: Center (big, middle of the screen) or TopLeft (small, under the minimap side, out of the way of open chests)");

            // Every message template below lists the same placeholder set. Which placeholders
            // actually get filled is decided where each message is sent.
            MsgBrought = Config.Bind("Messages", "Brought", "{rescuer} brought you back to your tombstone",
                "To the fallen player. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgDone = Config.Bind("Messages", "Done", "{player} is on the way. {left}",
                "To the rescuer. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgAnnounce = Config.Bind("Messages", "Announce", "{rescuer} brought {player} back to their tombstone",
                "To everyone, with AnnounceToAll. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgHint = Config.Bind("Messages", "Hint", "Crouch and open this tombstone to bring {player} here",
                "To someone opening a friend's tombstone. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgAsk = Config.Bind("Messages", "Ask", "{rescuer} can bring you to your tombstone. Crouch or type {yes} to accept",
                "To the fallen player, with AskFirst. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgAskSent = Config.Bind("Messages", "AskSent", "Asked {player}...",
                "To the rescuer, with AskFirst. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgDeclined = Config.Bind("Messages", "Declined", "{player} didn't accept",
                "To the rescuer when the time runs out. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgCooldown = Config.Bind("Messages", "Cooldown", "{player} can be brought back again in {minutes} min",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgNoneLeft = Config.Bind("Messages", "NoneLeft", "{player} has been brought back too many times today",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgOffline = Config.Bind("Messages", "Offline", "{player} isn't online",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgNotBack = Config.Bind("Messages", "NotBack", "{player} hasn't respawned yet",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgTooLate = Config.Bind("Messages", "TooLate", "This tombstone is too old to bring {player} back",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgAlreadyThere = Config.Bind("Messages", "AlreadyThere", "{player} is already close by",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgDungeon = Config.Bind("Messages", "Dungeon", "{player} can't be brought into a dungeon",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgBoss = Config.Bind("Messages", "Boss", "{player} can't be brought this close to a boss",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgRescuerCooldown = Config.Bind("Messages", "RescuerCooldown", "You can bring someone back again in {minutes} min",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgRescuerNoneLeft = Config.Bind("Messages", "RescuerNoneLeft", "You've brought back as many players as you can today",
                "Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgRecalled = Config.Bind("Messages", "Recalled", "Back to your tombstone. {left}",
                "With SelfRecall. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgNoTombstone = Config.Bind("Messages", "NoTombstone", "You don't have a tombstone",
                "With SelfRecall. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");
            MsgCountdown = Config.Bind("Messages", "Countdown", "Taking you to your tombstone in {seconds}...",
                "To the fallen player, each second of CountdownSeconds. Placeholders: {rescuer} {player} {minutes} {seconds} {left} {yes} {no}");

            LogEachRez = Config.Bind("Log", "LogEachRez", true,
                "A log line each time someone is brought back, or turned away");

            // Logs and UsesFile are set before PatchAll. That way they are ready by the time any
            // patched method can call into this plugin's static code.
            Logs = Logger;
            // BepInEx names the config file after GUID in its config folder. With that file at
            // BepInEx/config/com.selbedor.hearthbound.cfg, this resolves to
            // BepInEx/config/hearthbound.uses.
            UsesFile = Path.Combine(Path.GetDirectoryName(Config.ConfigFilePath), "hearthbound.uses");
            // PatchAll applies every Harmony patch class found in this assembly, under the GUID
            // id.
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
            // Started only after every Bind above. A later Reload then only refreshes entries that
            // already exist.
            WatchConfig();
            Logger.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void Update()
        {
            // Reload is checked before Rez.Update. In the frame where a reload completes,
            // Rez.Update already sees the new values.
            ReloadIfChanged();
            Rez.Update();
        }

        // Watching for the file to change catches edits made by hand and by a
        // config manager, and works while the game runs. SaveOnConfigSet is left
        // off while reloading, so Reload doesn't write the file back and start
        // the loop again.
        private void WatchConfig()
        {
            // If the watcher can't be created, the plugin keeps running with the values read at
            // startup and only warns.
            try
            {
                watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath));
                // Handlers only set a flag. Config is never touched from the watcher's thread, and
                // the reload itself waits for the main thread.
                watcher.Changed += delegate { changed = true; };
                watcher.Created += delegate { changed = true; };
                // Created and Renamed also count, for editors that save by replacing the file
                // instead of writing it in place.
                watcher.Renamed += delegate { changed = true; };
                // LastWrite, FileName and Size cover writes, replacements and size changes of the
                // one watched file.
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Settings won't reload by themselves: " + e.Message);
            }
        }

        // a change can arrive a few times for one save, so wait a moment first;
        // anything typed meanwhile waits for the file to settle too
        private void ReloadIfChanged()
        {
            // Each new event pushes the due time one second past the frame that saw it. Example: a
            // save at 10.0 s is seen at 10.02, so reloadAt is 11.02. A second event seen at 10.5
            // moves it to 11.5. The reload then runs on the first frame at or after 11.5.
            if (changed)
            {
                changed = false;
                reloadAt = Time.time + 1f;
            }
            // A real due time is Time.time + 1, so it is never below 1. That makes 0 free to mean
            // "nothing pending".
            if (reloadAt == 0f || Time.time < reloadAt)
            {
                return;
            }
            // Cleared before reloading. If Reload throws, it is not retried every frame, only
            // after the next file event.
            reloadAt = 0f;
            try
            {
                // The previous SaveOnConfigSet value is remembered so the finally block can
                // restore it even when Reload throws.
                bool save = Config.SaveOnConfigSet;
                Config.SaveOnConfigSet = false;
                try
                {
                    // Re-reads the file and updates the values of the bound entries above. If the
                    // file were saved during this, the watcher would fire again and reload in a
                    // loop.
                    Config.Reload();
                }
                finally
                {
                    Config.SaveOnConfigSet = save;
                }
                // Reached only when Reload did not throw. A failed read goes to the warning below
                // instead.
                Logger.LogInfo("Settings reloaded");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Settings not reloaded: " + e.Message);
            }
        }

        /// <summary>
        /// Stored in the config file by name, so only Center or TopLeft are valid values for
        /// MessagePlace.
        /// </summary>
        internal enum Place { Center, TopLeft }
    }
}
