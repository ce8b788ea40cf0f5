// Stand-in for Steamworks.NET's networking settings: SetConfigValue keeps each key's global Int32
// value, and refuses a SendRateMin above the current SendRateMax, as Steam does.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_SendBufferSize,
        k_ESteamNetworkingConfig_SendRateMin,
        k_ESteamNetworkingConfig_SendRateMax,
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global,
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32,
    }

    public static class SteamNetworkingUtils
    {
        // The global values kept so far, readable so a run can print them.
        public static readonly Dictionary<ESteamNetworkingConfigValue, int> Values =
            new Dictionary<ESteamNetworkingConfigValue, int>();

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType,
            IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            int value = Marshal.ReadInt32(pArg);
            if (eValue == ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin
                && Values.TryGetValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, out int max)
                && value > max)
                return false;
            Values[eValue] = value;
            return true;
        }
    }
}
