// Stand-in for the game's classes that src/ patches and calls: ZDOMan with its stock send loop, and
// ZSteamSocket's Steam set-up. Not the game; only what the plug-in and the example touch.
// The methods Harmony patches are kept from inlining, so a patch reaches every caller.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Steamworks;

public class ZDOMan
{
    public class ZDOPeer
    {
        // Send passes this peer has received, so a run can show who was served.
        public int m_passes;
    }

    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private int m_nextSendPeer = -1;
    private float m_sendTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDOMan()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        peer.m_passes++;
        return true;
    }

    // The game's own loop: one player a frame; a new round starts from the first player once
    // m_sendTimer has passed 0.05 s, and m_nextSendPeer is -1 between rounds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOToPeers2(float dt)
    {
        m_sendTimer += dt;
        if (m_nextSendPeer < 0)
        {
            if (m_peers.Count == 0 || m_sendTimer <= 0.05f) return;
            m_sendTimer = 0f;
            m_nextSendPeer = 0;
        }
        if (m_nextSendPeer < m_peers.Count) SendZDOs(m_peers[m_nextSendPeer], false);
        m_nextSendPeer++;
        if (m_nextSendPeer >= m_peers.Count) m_nextSendPeer = -1;
    }
}

public class ZSteamSocket
{
    // Called once Steam is up: the game pins the send rate at 153600 B/s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterGlobalCallbacks()
    {
        SetInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, 153600);
        SetInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, 153600);
    }

    private static void SetInt(ESteamNetworkingConfigValue key, int value)
    {
        var pin = GCHandle.Alloc(value, GCHandleType.Pinned);
        try
        {
            SteamNetworkingUtils.SetConfigValue(key, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global,
                IntPtr.Zero, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, pin.AddrOfPinnedObject());
        }
        finally
        {
            pin.Free();
        }
    }
}
