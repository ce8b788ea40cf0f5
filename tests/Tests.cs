using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveZa.Tests
{
    // Loads the plug-in once for the whole run, as the mod loader does: Harmony patches are
    // process-wide. The config file holds out-of-range values, to be clamped on load.
    public class LoadedPlugin
    {
        public readonly string LoadOutput;

        // Set by a test to make that many following SendZDOs calls throw.
        internal static int ThrowsLeft;

        public LoadedPlugin()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/fenbelia.valheim.zalveza.cfg",
                "[2 - Send Scheduler]\nSendInterval = 0.001\nTotalPassesPerSecond = 5000\n");

            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            var plugin = new ZalveZaPlugin();
            typeof(ZalveZaPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(plugin, null);
            Console.SetOut(console);
            LoadOutput = output.ToString();

            new Harmony("tests").Patch(AccessTools.Method(typeof(ZDOMan), "SendZDOs"),
                prefix: new HarmonyMethod(typeof(LoadedPlugin), nameof(SendZDOsPrefix)));
        }

        private static void SendZDOsPrefix()
        {
            if (ThrowsLeft > 0)
            {
                ThrowsLeft--;
                throw new InvalidOperationException("send failed");
            }
        }
    }

    public class PluginTests : IClassFixture<LoadedPlugin>
    {
        private readonly LoadedPlugin _plugin;

        public PluginTests(LoadedPlugin plugin)
        {
            _plugin = plugin;
            ZalveZaPlugin.ModEnabled.Value = true;
            ZalveZaPlugin.FairScheduler.Value = true;
            ZalveZaPlugin.SendInterval.Value = 0.05f;
            ZalveZaPlugin.TotalPassesPerSecond.Value = 150;
            ZalveZaPlugin.MaxPeersPerFrame.Value = 8;
            ZalveZaPlugin.TuneSteam.Value = true;
            ZalveZaPlugin.SendRateMax.Value = 1048576;
            ZalveZaPlugin.SendRateMin.Value = 153600;
            ZalveZaPlugin.SendBufferSize.Value = 1048576;
        }

        // A new world with that many players, run for that many frames of dt seconds.
        private static ZDOMan Run(int players, int frames, float dt)
        {
            var man = new ZDOMan();
            for (int i = 0; i < players; i++) man.m_peers.Add(new ZDOMan.ZDOPeer());
            Frames(man, frames, dt);
            return man;
        }

        private static void Frames(ZDOMan man, int frames, float dt)
        {
            for (int f = 0; f < frames; f++) man.SendZDOToPeers2(dt);
        }

        private static int[] Passes(ZDOMan man) => man.m_peers.Select(p => p.m_passes).ToArray();

        private static int Steam(ESteamNetworkingConfigValue key) => SteamNetworkingUtils.Values[key];

        [Fact]
        public void Load_applies_every_patch_with_settings_from_the_file_clamped()
        {
            Assert.DoesNotContain("failed to patch", _plugin.LoadOutput);
            Assert.Contains("Scheduler: 0.01s/player, <=2000 passes/s total. Steam tuning: requested.",
                _plugin.LoadOutput);
        }

        [Fact]
        public void Every_player_is_served_at_the_send_interval_equally()
        {
            // 4 players, 0.05 s each, for 2 s: 40 passes each.
            int[] passes = Passes(Run(4, 100, 0.02f));
            Assert.All(passes, p => Assert.InRange(p, 39, 40));
            Assert.True(passes.Max() - passes.Min() <= 1);
        }

        [Fact]
        public void Steam_is_left_with_the_configured_send_rates()
        {
            ZalveZaPlugin.SendRateMax.Value = 2000000;
            ZalveZaPlugin.SendRateMin.Value = 300000;
            ZalveZaPlugin.SendBufferSize.Value = 4194304;
            ZSteamSocket.RegisterGlobalCallbacks();
            Assert.Equal(2000000, Steam(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax));
            Assert.Equal(300000, Steam(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin));
            Assert.Equal(4194304, Steam(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize));
        }

        [Fact]
        public void Disabled_the_game_loop_runs_and_Steam_keeps_the_game_values()
        {
            ZalveZaPlugin.ModEnabled.Value = false;
            // The game's loop serves one player a frame; the scheduler would serve both.
            Assert.Equal(10, Passes(Run(2, 10, 0.1f)).Sum());
            ZSteamSocket.RegisterGlobalCallbacks();
            Assert.Equal(153600, Steam(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax));
            Assert.Equal(153600, Steam(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin));
        }

        [Fact]
        public void Total_passes_per_second_stretches_the_interval_for_many_players()
        {
            // 10 players at 0.05 s would be 200 passes/s; the ceiling holds them to 150.
            Assert.InRange(Passes(Run(10, 100, 0.02f)).Sum(), 299, 300);
        }

        [Fact]
        public void Max_peers_per_frame_caps_a_frame_and_carries_the_rest_over()
        {
            ZalveZaPlugin.MaxPeersPerFrame.Value = 2;
            var man = Run(8, 1, 0.1f);
            Assert.Equal(2, Passes(man).Sum());
            Frames(man, 1, 0f);
            Assert.Equal(4, Passes(man).Sum());

            ZalveZaPlugin.MaxPeersPerFrame.Value = 0;
            Assert.Equal(8, Passes(Run(8, 1, 0.1f)).Sum());
        }

        [Fact]
        public void An_empty_server_banks_no_credit_for_the_next_player()
        {
            ZalveZaPlugin.MaxPeersPerFrame.Value = 2;
            // A long frame leaves a lap of credit owed to the 8 players.
            var man = Run(8, 1, 1f);
            man.m_peers.Clear();
            Frames(man, 1, 0.02f);
            man.m_peers.Add(new ZDOMan.ZDOPeer());
            Frames(man, 1, 0.02f);
            Assert.Equal(0, man.m_peers[0].m_passes);
        }

        [Fact]
        public void A_new_world_resets_the_credit_and_cursor()
        {
            // Leaves 0.6 of credit and the cursor on the second player.
            Run(4, 1, 0.02f);
            var man = Run(4, 1, 0.02f);
            Assert.Equal(new[] { 1, 0, 0, 0 }, Passes(man));
        }

        [Fact]
        public void A_throwing_pass_is_skipped_and_more_than_ten_in_a_row_hand_the_world_to_the_game_loop()
        {
            // Ten failures in a row are borne, and a success starts the count again.
            LoadedPlugin.ThrowsLeft = 10;
            var man = Run(2, 10, 0.1f);
            LoadedPlugin.ThrowsLeft = 1;
            Frames(man, 5, 0.1f);
            Assert.Equal(new[] { 9, 10 }, Passes(man));

            // The 11th failure, in the sixth frame, turns the scheduler off; the game's loop
            // serves one player a frame from then on, that frame included.
            LoadedPlugin.ThrowsLeft = 11;
            man = Run(2, 6, 0.1f);
            Assert.Equal(1, Passes(man).Sum());
            Frames(man, 10, 0.1f);
            Assert.Equal(11, Passes(man).Sum());
        }

        [Fact]
        public void A_send_rate_min_above_the_max_is_lowered_to_the_max()
        {
            ZalveZaPlugin.SendRateMin.Value = 2000000;
            ZSteamSocket.RegisterGlobalCallbacks();
            Assert.Equal(1048576, Steam(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax));
            Assert.Equal(1048576, Steam(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin));
        }
    }
}
