using System;
using HarmonyLib;

namespace ZalveZa
{
    // ====================================================================
    // Replace ZDOMan.SendZDOToPeers2 with the fair, bounded scheduler.
    //
    // When FairScheduler = false, or the scheduler cannot run, the original
    // method runs unchanged.
    // ====================================================================

    [HarmonyPatch(typeof(ZDOMan), "SendZDOToPeers2")]
    [HarmonyPriority(Priority.Low)]
    internal static class Patch_SendZDOToPeers2
    {
        /// <summary>
        /// Returning false skips the original method. Any failure path returns true so the game's
        /// own send loop still runs.
        /// </summary>
        static bool Prefix(ZDOMan __instance, float dt)
        {
            try
            {
                if (!ZalveZaPlugin.Active) return true;
                if (!ZalveZaPlugin.FairScheduler.Value) return true;
                // Tick returns true when it did the frame's work, so it is negated here.
                return !Scheduler.Tick(__instance, dt);
            }
            catch (Exception)
            {
                // Never let a scheduler bug silence the game's own send loop.
                return true;
            }
        }
    }

    // Resets the scheduler state whenever a new ZDOMan is created, so state
    // never survives a world change.
    [HarmonyPatch(typeof(ZDOMan), MethodType.Constructor)]
    internal static class Patch_ZDOMan_Ctor
    {
        static void Postfix()
        {
            // Runs for every new ZDOMan, clearing the credit, cursor and failure state left from
            // the previous world.
            Scheduler.Reset();
        }
    }
}
