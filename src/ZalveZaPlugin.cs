/*
 * Sets up the plugin: Awake binds every config entry, applies the three Harmony patch classes one
 * at a time so a failing one only switches off its own feature, and logs which features ended up
 * on. The patch classes, Scheduler and SteamTuning read these static entries through .Value each
 * time they run, so Awake must finish first.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ZalveZa
{
    // ====================================================================
    // ZalveZa — a server-side send scheduler and Steam tuning for Valheim.
    //
    // Each feature can be switched off on its own; a feature whose patch
    // fails to apply is turned off rather than taking the plugin down.
    // ====================================================================
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class ZalveZaPlugin : BaseUnityPlugin
    {
        public const string Guid = "fenbelia.valheim.zalveza";
        public const string Name = "ZalveZa";
        public const string Version = "1.0.0";

        /// <summary>
        /// Scheduler and SteamTuning write through this; it is set before any patch is applied, so
        /// their log calls never see it unset.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> FairScheduler;
        internal static ConfigEntry<float> SendInterval;
        internal static ConfigEntry<int> TotalPassesPerSecond;
        internal static ConfigEntry<int> MaxPeersPerFrame;

        internal static ConfigEntry<bool> TuneSteam;
        internal static ConfigEntry<int> SendRateMax;
        internal static ConfigEntry<int> SendRateMin;
        internal static ConfigEntry<int> SendBufferSize;

        void Awake()
        {
            Log = Logger;

            ModEnabled = Config.Bind("1 - General", "Enabled", true,
                "Master switch. Turning this off restores stock behaviour without uninstalling.");

            FairScheduler = Config.Bind("2 - Send Scheduler", "FairScheduler", true,
                "Give every connected player an evenly paced turn to receive world updates, " +
                "instead of one player per frame always starting from the same player.");
            SendInterval = Config.Bind("2 - Send Scheduler", "SendInterval", 0.05f,
                new ConfigDescription(
                    "Best-case seconds between send passes for one player. The scheduler never goes faster than this, and slows down " +
                    "below it when TotalPassesPerSecond would be exceeded.",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));
            // Scheduler turns this into a floor on the per-player interval of count divided by
            // this value. With 150, three players give 0.02 s, so the 0.05 s SendInterval holds;
            // ten players give about 0.067 s, so each player drops to roughly 15 passes a second.
            TotalPassesPerSecond = Config.Bind("2 - Send Scheduler", "TotalPassesPerSecond", 150,
                new ConfigDescription(
                    "Ceiling on send passes per second across all players combined. This is the setting " +
                    "that bounds CPU and upload. Each pass rebuilds and sorts one player's nearby-object list, " +
                    "so this is real work. Stock Valheim lands near 50/sec no matter the player count; 150 is " +
                    "roughly three times that. Raise it only after measuring headroom on the host.",
                    new AcceptableValueRange<int>(20, 2000)));
            // Scheduler applies this cap only when it is above zero, which is why 0 means
            // unlimited; a frame is also never given more players than are connected.
            MaxPeersPerFrame = Config.Bind("2 - Send Scheduler", "MaxPeersPerFrame", 8,
                new ConfigDescription(
                    "Most players served in one frame. Caps the size of a single spike. 0 removes the cap and is not recommended on a busy server.",
                    new AcceptableValueRange<int>(0, 128)));

            TuneSteam = Config.Bind("3 - Steam", "TuneSteam", true,
                "Let Steam pick its own send rate. The game pins the minimum and maximum to the same value, which stops " +
                "Steam adapting to the connection at all. Has no effect on crossplay connections, which do not use Steam sockets.");
            SendRateMax = Config.Bind("3 - Steam", "SendRateMax", 1048576,
                new ConfigDescription(
                    "Highest rate in bytes/sec Steam may choose. A ceiling, not a constant send rate. The game sets 153600.",
                    new AcceptableValueRange<int>(153600, 50000000)));
            // If this ends up above SendRateMax, SteamTuning lowers it to SendRateMax before
            // sending it to Steam.
            SendRateMin = Config.Bind("3 - Steam", "SendRateMin", 153600,
                new ConfigDescription(
                    "Lowest rate in bytes/sec Steam may choose. Keeping this low is good: it is the floor Steam backs off to on " +
                    "a struggling connection. Raising it does not make a bad connection faster.",
                    new AcceptableValueRange<int>(16384, 50000000)));
            SendBufferSize = Config.Bind("3 - Steam", "SendBufferSize", 1048576,
                new ConfigDescription(
                    "Bytes Steam may hold queued for one connection. Too small rejects bursts; too large lets stale updates pile up during congestion.",
                    new AcceptableValueRange<int>(524288, 16777216)));

            // The patch classes are not applied all at once, so one bad target cannot stop the
            // others from being installed.
            var harmony = new Harmony(Guid);
            // Kept apart from the config entries so a failure in this session is not saved to the
            // user's config file and the feature runs again once the cause is fixed.
            bool scheduler = FairScheduler.Value, steam = TuneSteam.Value;
            // These locals only feed the final log line; when a patch fails, its prefix or postfix
            // simply never runs, so the feature is already off.
            if (!TryPatch(harmony, typeof(Patch_SendZDOToPeers2), "ZDOMan.SendZDOToPeers2"))
            {
                // Off, so the log does not report a scheduler that never runs.
                scheduler = false;
            }

            // Steam tuning is installed only through this postfix, so a failure here leaves the
            // game's own send rates untouched.
            if (!TryPatch(harmony, typeof(Patch_RegisterGlobalCallbacks), "ZSteamSocket.RegisterGlobalCallbacks"))
            {
                steam = false;
            }

            // The result is ignored; if this fails, a new ZDOMan is built without Scheduler.Reset
            // running, so credit, cursor and the broken flag carry over.
            TryPatch(harmony, typeof(Patch_ZDOMan_Ctor), "ZDOMan..ctor");

            // Checked after patching because the patch can apply while the reflection targets fail
            // to resolve; Tick then hands every frame to the stock loop.
            if (scheduler && !Scheduler.Ready)
            {
                scheduler = false;
                Log.LogError("ZalveZa: could not resolve ZDOMan.SendZDOs; scheduler disabled.");
            }

            // Steam tuning is logged as requested because SteamTuning.Apply runs later, in the
            // callback postfix, and can still fail or be refused by Steam.
            Log.LogInfo(
                $"ZalveZa {Version} loaded. Scheduler: " +
                (scheduler ? $"{SendInterval.Value}s/player, <={TotalPassesPerSecond.Value} passes/s total" : "off") +
                ". Steam tuning: " + (steam ? "requested" : "off") + ".");
        }

        // A failed patch must disable that feature, not the plugin: an exception thrown out of Awake fails the whole mod.
        private static bool TryPatch(Harmony harmony, Type patchClass, string target)
        {
            try
            {
                // CreateClassProcessor reads the HarmonyPatch attributes on the given class and
                // patches only the method they name.
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                Log.LogError($"ZalveZa: failed to patch {target}; that feature is off. {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Both the send prefix and SteamTuning.Apply check this on every call, so turning Enabled
        /// off hands each later frame back to the stock send loop.
        /// </summary>
        internal static bool Active => ModEnabled.Value;
    }
}
