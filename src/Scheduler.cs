using System;
using System.Reflection;
using HarmonyLib;

namespace ZalveZa
{
    // Replaces the per-frame body of ZDOMan.SendZDOToPeers2.
    //
    //   SERVICE RATE IS PER PLAYER, NOT PER FRAME
    //     Each connected player gets one send pass every SendInterval
    //     (default 0.05 s = 20 Hz). The number of players due in a frame
    //     scales with how many there are.
    //
    //   THE UPLOAD CEILING IS ENFORCED, NOT ASSUMED
    //     TotalPassesPerSecond is a hard ceiling on send passes per second
    //     across all players combined; when the server is small the
    //     effective rate rises to SendInterval per player.
    //
    //   THE QUEUE IS SERVICED FAIRLY
    //     A fractional-credit accumulator, rather than a minimum of one send
    //     per frame, so the sustained rate is exact and bursts are smoothed.
    //     Players are served round robin.
    //
    //   AN EMPTY SERVER COSTS NOTHING
    //     Zero peers means the credit is reset to zero, so an idle server
    //     cannot spend a banked budget at once when the first player joins.
    internal static class Scheduler
    {
        // ----------------------------------------------------------------
        // Reflection. Resolved once; looked up by simple name.
        // ----------------------------------------------------------------

        private static readonly FieldInfo PeersField =
            AccessTools.Field(typeof(ZDOMan), "m_peers");

        private static readonly FieldInfo NextSendPeerField =
            AccessTools.Field(typeof(ZDOMan), "m_nextSendPeer");

        private static readonly FieldInfo SendTimerField =
            AccessTools.Field(typeof(ZDOMan), "m_sendTimer");

        // `SendZDOs(ZDOMan.ZDOPeer peer, bool flush)` returning bool, matched by signature.
        // MethodInvoker.GetHandler builds a fast-invoke delegate for it.
        private static readonly MethodInfo SendZDOsMethod = ResolveSendZDOs();

        private static readonly HarmonyLib.FastInvokeHandler SendZDOsInvoke =
            SendZDOsMethod != null ? HarmonyLib.MethodInvoker.GetHandler(SendZDOsMethod, false) : null;

        /// <summary>
        /// Matched by name, return type and both parameter types, so overloads of SendZDOs with
        /// other signatures are ignored.
        /// </summary>
        private static MethodInfo ResolveSendZDOs()
        {
            Type peerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            if (peerType == null) return null;
            foreach (var m in typeof(ZDOMan).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "SendZDOs") continue;
                if (m.ReturnType != typeof(bool)) continue;
                var p = m.GetParameters();
                if (p.Length == 2 && p[0].ParameterType == peerType
                    && p[1].ParameterType == typeof(bool))
                    return m;
            }
            return null;
        }

        /// <summary>
        /// m_nextSendPeer and m_sendTimer are optional. Only the peer list and the send method are
        /// needed to run.
        /// </summary>
        internal static bool Ready => PeersField != null && SendZDOsInvoke != null;

        // ----------------------------------------------------------------

        // Fractional push credit, in peers. One full unit buys one SendZDOs call.
        private static float _credit;

        // Position in m_peers for round robin service.
        private static int _cursor;

        // Backed off after repeated exceptions so one bad frame does not become
        // one per frame, forever.
        private static int _consecutiveFailures;
        private static bool _broken;

        private const int ConsecutiveFailureLimit = 10;

        /// <summary>
        /// Also clears _broken, so a scheduler disabled in one world runs again in the next.
        /// </summary>
        internal static void Reset()
        {
            _credit = 0f;
            _cursor = 0;
            _consecutiveFailures = 0;
            _broken = false;
        }

        /// <summary>
        /// Runs one frame. Returns true if it did the work (the caller should NOT run
        /// the original game logic), false if it could not (caller falls back).
        /// </summary>
        internal static bool Tick(ZDOMan man, float dt)
        {
            // A false return hands the frame to the stock loop. This covers a missing reflection
            // target and a scheduler disabled after failures.
            if (_broken || !Ready) return false;

            System.Collections.IList peers;
            int count;
            try
            {
                peers = PeersField.GetValue(man) as System.Collections.IList;
                if (peers == null) return false;
                count = peers.Count;
            }
            catch (Exception e)
            {
                // Reading the list is not retried: a type mismatch would fail the same way every
                // frame.
                _broken = true;
                ZalveZaPlugin.Log.LogError(
                    "ZalveZa: cannot read the peer list; scheduler off. " + e);
                return false;
            }

            if (count == 0)
            {
                // Idle server: do NOT bank credit.
                _credit = 0f;
                _cursor = 0;
                // Returns true, so the stock loop is skipped too; with no peers there is nothing
                // to send.
                return true;
            }

            // ---- budget ----
            float interval = ZalveZaPlugin.SendInterval.Value;
            int ceiling = ZalveZaPlugin.TotalPassesPerSecond.Value;
            if (ceiling > 0)
            {
                // interval >= count / ceiling
                float atCeiling = (float)count / ceiling;
                // Stretches the interval so the total rate is count / interval <= ceiling. With 10
                // peers and ceiling 150, 10/150 = 0.0667 s beats 0.05 s, giving 150 passes/s.
                if (interval < atCeiling) interval = atCeiling;
            }

            // A SendInterval of 0 (or a bad config edit) must not produce an
            // infinite send rate. 1 ms is far below any real frame time.
            if (interval < 0.001f) interval = 0.001f;

            // Credit grows by peers owed this frame. With 4 peers, interval 0.05 and dt 0.02: 0.02
            // * 4 / 0.05 = 1.6, so 1 is served and 0.6 carries over.
            _credit += dt * count / interval;

            // Truncation leaves the fraction in _credit, so the sustained rate stays exact.
            int due = (int)_credit;
            if (due <= 0) return true;

            // Cap the size of a single frame. Credit carries the rest forward,
            // so the long-run rate is unchanged — a spike is traded for a few
            // smaller frames instead.
            if (due > count) due = count;
            int perFrame = ZalveZaPlugin.MaxPeersPerFrame.Value;
            if (perFrame > 0 && due > perFrame) due = perFrame;

            _credit -= due;
            // Bounded at one lap so a long stall cannot release a burst larger than every peer
            // once.
            if (_credit > count) _credit = count;   // never store more than one lap
            if (_credit < 0f) _credit = 0f;

            // ---- service ----
            // Limits a frame to one visit per peer even when null entries are skipped, so no peer
            // is served twice in one frame.
            int visited = 0;
            for (int served = 0; served < due && visited < count; served++)
            {
                // If the list shrank, the cursor wraps.
                if (peers.Count == 0) break;
                // Checked each step because SendZDOs may change the list while the loop runs.
                if (_cursor >= peers.Count) _cursor = 0;

                object peer = peers[_cursor];
                _cursor++;
                visited++;
                // A null entry uses up its visit and its service slot but sends nothing.
                if (peer == null) continue;

                try
                {
                    SendZDOsInvoke(man, peer, false);
                    // Any success resets the count, so only an unbroken run of failures disables
                    // the scheduler.
                    _consecutiveFailures = 0;
                }
                catch (Exception e)
                {
                    // Skip the bad visit rather than the whole frame, and only
                    // give up after repeated failure.
                    if (++_consecutiveFailures > ConsecutiveFailureLimit)
                    {
                        _broken = true;
                        ZalveZaPlugin.Log.LogError(
                            $"ZalveZa: {ConsecutiveFailureLimit} consecutive send failures; " +
                            "scheduler disabled for this world, stock scheduling resumes. " + e);
                        // Returning false lets the stock loop run this same frame rather than
                        // skipping it.
                        return false;
                    }
                    ZalveZaPlugin.Log.LogWarning(
                        "ZalveZa: a send pass threw for one peer; continuing. " + (e.InnerException ?? e).Message);
                }
            }

            // Hand the stock loop's own cursor back to a sane state.
            try
            {
                // Puts the stock loop's cursor and timer into a fixed state, so it starts from
                // there if it takes over later.
                NextSendPeerField?.SetValue(man, -1);
                SendTimerField?.SetValue(man, 0f);
            }
            catch { }

            return true;
        }
    }
}
