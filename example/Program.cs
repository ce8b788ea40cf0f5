// The start: does the hosts' part and no more. It loads the plug-in as the mod loader does, then
// plays the game: Steam comes up, a world starts with PLAYERS peers, and the send loop runs once a
// 20 ms frame for SECONDS. Usage: dotnet run --project example -- PLAYERS SECONDS
using System;
using System.Globalization;
using System.Reflection;
using Steamworks;
using ZalveZa;

int players = int.Parse(args[0]);
float seconds = float.Parse(args[1], CultureInfo.InvariantCulture);

// The engine calls the plug-in's private Awake by name.
var plugin = new ZalveZaPlugin();
typeof(ZalveZaPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

ZSteamSocket.RegisterGlobalCallbacks();
var man = new ZDOMan();
for (int i = 0; i < players; i++) man.m_peers.Add(new ZDOMan.ZDOPeer());
int frames = (int)Math.Round(seconds / 0.02f);
for (int f = 0; f < frames; f++) man.SendZDOToPeers2(0.02f);

foreach (var pair in SteamNetworkingUtils.Values)
    Console.WriteLine($"Steam {pair.Key}: {pair.Value}");
int total = 0;
for (int i = 0; i < players; i++)
{
    Console.WriteLine($"player {i + 1}: {man.m_peers[i].m_passes} passes");
    total += man.m_peers[i].m_passes;
}
Console.WriteLine($"total: {total / seconds:0.#} passes/s");
