/*
 * Shows a per-player turn timer in the match timer slot for players without a match clock. When a
 * player timer is created or timers update, it reuses the timer whose id it stored for that
 * player, otherwise it picks one. It then sets that timer on the player's MatchTimer and records
 * its id. Two MatchTimer prefixes keep such a timer shown: one sets the hover flag each
 * LateUpdate, the other blocks replacing it with null.
 */
using Core.MTGA.DuelScene;
using GreClient.Rules;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Cards.Database.Adapter;
using Wotc.Mtga.DuelScene;
using Wotc.Mtgo.Gre.External.Messaging;

namespace MtgaMod.Patch
{
    internal class BoOneTimerPatch
    {
        /// <summary>
        /// Maps player InstanceId to the bound TimerId; entries are never removed here, and a stale
        /// id simply fails the lookup and leads to a fresh pick.
        /// </summary>
        private static readonly Dictionary<uint, uint> _boundTimerIds = new Dictionary<uint, uint>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerTimerManager), "CreatePlayerTimer")]
        private static void Postfix_PlayerTimerManager_CreatePlayerTimer(Wotc.Mtga.DuelScene.IPlayerTimer __result, MtgPlayer player)
        {
            try
            {
                BindBoOneTimer(player, __result);
            }
            catch (Exception ex)
            {
                Helper.Log.Error(ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerTimerManager), "UpdateTimers")]
        private static void Postfix_PlayerTimerManager_UpdateTimers(PlayerTimerManager __instance, [HarmonyArgument(0)] MtgPlayer player)
        {
            try
            {
                var playerTimer = __instance.GetPlayerTimer(player.InstanceId);
                RefreshBoundTimer(player, playerTimer);
            }
            catch (Exception ex)
            {
                Helper.Log.Error(ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TimerUpdateHandler), nameof(TimerUpdateHandler.Handle))]
        private static void Postfix_TimerUpdateHandler_Handle([HarmonyArgument(0)] TimerUpdate timerUpdate, IPlayerTimerProvider ____playerTimerProvider)
        {
            try
            {
                // A missing update or player leaves the display unchanged.
                var player = timerUpdate?.UpdatedPlayer;
                if (player == null)
                {
                    return;
                }

                var playerTimer = ____playerTimerProvider.GetPlayerTimer(player.InstanceId);
                RefreshBoundTimer(player, playerTimer);
            }
            catch (Exception ex)
            {
                Helper.Log.Error(ex);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MatchTimer), "LateUpdate")]
        private static void Prefix_MatchTimer_LateUpdate(MtgTimer ____matchTimer, ref bool ____hovering)
        {
            // Sets the hover flag before LateUpdate runs, for any timer other than the match
            // clock.
            if (____matchTimer != null && ____matchTimer.TimerType != TimerType.MatchClock)
            {
                ____hovering = true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MatchTimer), nameof(MatchTimer.SetMatchTimer))]
        private static bool Prefix_MatchTimer_SetMatchTimer([HarmonyArgument(0)] MtgTimer matchTimer, MtgTimer ____matchTimer)
        {
            // False skips the original, and only a null assigned over a non-match-clock timer is
            // blocked: null over a bound turn timer is ignored, while null over the match clock
            // passes.
            return matchTimer != null || ____matchTimer == null || ____matchTimer.TimerType == TimerType.MatchClock;
        }

        private static void BindBoOneTimer(MtgPlayer player, Wotc.Mtga.DuelScene.IPlayerTimer playerTimer)
        {
            // Players that have a match clock are left untouched by this patch.
            if (player == null || playerTimer == null || player.GetMatchClockTimer() != null)
            {
                return;
            }

            var boOneTimer = FindBoOneTimer(player);
            if (boOneTimer == null)
            {
                return;
            }

            ApplyBoOneTimer(player, playerTimer, boOneTimer);
        }

        private static void RefreshBoundTimer(MtgPlayer player, Wotc.Mtga.DuelScene.IPlayerTimer playerTimer)
        {
            if (player == null || playerTimer == null || player.GetMatchClockTimer() != null)
            {
                return;
            }

            if (_boundTimerIds.TryGetValue(player.InstanceId, out var timerId))
            {
                // The stored id is looked up in the player's current timers; if it is gone,
                // BindBoOneTimer picks again and overwrites the id.
                var boundTimer = player.Timers.Find(candidate => candidate.TimerId == timerId);
                if (boundTimer != null)
                {
                    ApplyBoOneTimer(player, playerTimer, boundTimer);
                    return;
                }
            }

            BindBoOneTimer(player, playerTimer);
        }

        private static void ApplyBoOneTimer(MtgPlayer player, Wotc.Mtga.DuelScene.IPlayerTimer playerTimer, MtgTimer timer)
        {
            playerTimer.MatchTimer.SetVisibility(true);
            // The timer here is never null, so the SetMatchTimer prefix lets this call through.
            playerTimer.MatchTimer.SetMatchTimer(timer);
            _boundTimerIds[player.InstanceId] = timer.TimerId;
        }

        private static MtgTimer FindBoOneTimer(MtgPlayer player)
        {
            // Takes the first running or paused active-player timer with time left, in list order,
            // else the active timer, then the inactive one; null from all three makes
            // BindBoOneTimer return.
            return player.Timers.Find(candidate => candidate.TimerType == TimerType.ActivePlayer
                    && candidate.RemainingTime > 0.0f
                    && (candidate.Running || candidate.IsPaused))
                ?? player.GetActiveTimer()
                ?? player.GetInactiveTimer();
        }
    }
}
