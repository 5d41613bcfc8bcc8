/*
 * Shows a one-button system message to the player whenever the match connection state changes from
 * Connected to Disconnected.
 */
using GreClient.Network;
using HarmonyLib;
using System;

using MtgaMod.Helper;

namespace MtgaMod.Patch
{
    internal class CheckDisconnectionPatch
    {
        [HarmonyPatch(typeof(MatchManager), "OnCurrentRoomStateChanged")]
        [HarmonyPostfix]
        private static void Postfix_MatchManager_OnCurrentRoomStateChanged(ref MatchDoorConnectionState oldState, ref MatchDoorConnectionState newState)
        {
            try
            {
                // Other transitions, such as a reconnect or a drop from a state other than
                // Connected, show nothing.
                if (oldState == MatchDoorConnectionState.Connected && newState == MatchDoorConnectionState.Disconnected)
                    SystemMessageManager.Instance.ShowOk("掉线提示", "汉化MOD提醒您可能已经掉线了，请按Ctrl测试是否可以开启全控，如果不能开启及时重启游戏。");
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }
}
