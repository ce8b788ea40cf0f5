using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Steamworks;

namespace ZalveZa
{
    // Raises how hard one server can push its hostees.
    //
    // The game pins the Steam send rate (min == max == 153600 B/s), so Steam
    // has no room to adapt to the connection. Opening the range lets Steam
    // send as fast as the path allows and back off when it does not.
    //
    // WHEN IT APPLIES
    // ---------------
    // In the Patch_RegisterGlobalCallbacks Postfix, which runs right after
    // ZSteamSocket.RegisterGlobalCallbacks(), once Steam is initialised.
    [HarmonyPatch(typeof(ZSteamSocket), "RegisterGlobalCallbacks")]
    internal static class Patch_RegisterGlobalCallbacks
    {
        /// <summary>
        /// Runs after every call to RegisterGlobalCallbacks, so Apply must tolerate being called
        /// more than once.
        /// </summary>
        private static void Postfix()
        {
            SteamTuning.Apply();
        }
    }

    internal static class SteamTuning
    {
        // One-shot. If this throws we must not retry every time.
        private static bool _broken;
        private static bool _loggedOnce;

        internal static void Apply()
        {
            // Checked on every call, so turning TuneSteam or Enabled off stops later applications;
            // settings already applied stay in Steam.
            if (_broken || !ZalveZaPlugin.Active || !ZalveZaPlugin.TuneSteam.Value)
                return;
            try
            {
                ApplyCore();
            }
            catch (Exception e)
            {
                // Only an exception disables tuning. A setting Steam merely refuses is logged and
                // retried on the next call.
                _broken = true;
                ZalveZaPlugin.Log.LogError(
                    "ZalveZa: Steam tuning failed and is off for this session; the game's own settings stand. " + e);
            }
        }

        // Steam API marshalling. Isolated so a problem here cannot take the
        // caller down with it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyCore()
        {
            int max = ZalveZaPlugin.SendRateMax.Value;
            int min = ZalveZaPlugin.SendRateMin.Value;
            // Clamping rather than swapping keeps the configured maximum authoritative; e.g. Min
            // 2000000 with Max 1048576 gives both 1048576.
            if (min > max) min = max;   // Steam rejects Min > Max

            // Max first: raising Min above the CURRENT Max would be refused.
            bool ok = SetInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, max)
                    & SetInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, min)
                    & SetInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize, ZalveZaPlugin.SendBufferSize.Value);

            // Apply can repeat, but only the first outcome is logged, so later results go
            // unreported.
            if (_loggedOnce) return;
            _loggedOnce = true;

            if (ok)
                ZalveZaPlugin.Log.LogInfo(
                    $"ZalveZa: Steam send rate opened to {min}-{max} B/s (the game pins both at " +
                    $"153600), buffer {ZalveZaPlugin.SendBufferSize.Value} B.");
            else
                ZalveZaPlugin.Log.LogWarning(
                    "ZalveZa: Steam refused one or more settings; leaving them as the game set them.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SetInt(ESteamNetworkingConfigValue key, int value)
        {
            // Steam reads the value through a raw pointer, so the boxed int is pinned for the
            // call; the GC cannot move it while Steam reads it.
            var pin = GCHandle.Alloc(value, GCHandleType.Pinned);
            try
            {
                return SteamNetworkingUtils.SetConfigValue(
                    key,
                    ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global,
                    IntPtr.Zero,
                    ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32,
                    pin.AddrOfPinnedObject());
            }
            finally
            {
                // Freed in finally so a throwing call cannot leak a pinned handle.
                pin.Free();
            }
        }
    }
}
