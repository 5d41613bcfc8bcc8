/*
 * Gathers independent patches to the game's UI and match code. Some are display tweaks: a rotation
 * countdown with a day count, the mythic percentile, a version banner and ability text without
 * bolding. Others substitute player screen names from configuration, override the language used
 * for booster art, and create a missing UI transforms service before deck submission. Prefixes
 * that return false replace the game's method. Exceptions are logged, and the prefixes then return
 * true so the game's method runs.
 */
using Core.Meta.UI;
using HarmonyLib;
using MtgaMod.Config;
using MtgaMod.Helper;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Wotc.Mtga.Extensions;
using static MatchManager;

namespace MtgaMod.Patch
{
    class MiscPatch
    {
        // show time left SetRotation
        [HarmonyPatch(typeof(SetRotationWarning), nameof(SetRotationWarning.Update))]
        [HarmonyPrefix]
        static bool Prefix_SetRotationWarning_Update(ref DateTime ____expirationTime, ref bool ____showLabel, ref Wotc.Mtga.Loc.Localize ____detailLabel, ref TimeSpan ____lastTimeLeft)
        {
            try
            {
                DateTime gameTime = Assets.Core.Shared.Code.ServerGameTime.GameTime;
                // A default expiration time means no rotation is set, so the label is hidden; its
                // active state is touched only when this flag changes.
                bool showLabel = ____expirationTime != default;
                if (____showLabel != showLabel)
                {
                    ____showLabel = showLabel;
                    ____detailLabel.gameObject.UpdateActive(showLabel);
                }
                TimeSpan ts = ____expirationTime - gameTime;
                // Comparing only the Seconds component re-renders the text roughly once per
                // second, not on every Update.
                if (____lastTimeLeft.Seconds != ts.Seconds)
                {
                    ____lastTimeLeft = ts;
                    // Negative remaining time shows 0:00:00; otherwise the format gives days, the
                    // 天 character, then hh:mm:ss, so 2 days 3 h 4 min 5 s becomes 2天03:04:05.
                    string time = ts < TimeSpan.Zero ? "0:00:00" : string.Format("{0:d\\天hh\\:mm\\:ss}", ts);
                    ____detailLabel.SetText("MainNav/BattlePass/SetRotation_FullTime", new()
                    {
                        { "time", time }
                    });
                }

                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        [HarmonyPatch(typeof(AssetLookupTree.Blackboard.Blackboard), "BoosterCollationMapping", MethodType.Setter)]
        [HarmonyPostfix]
        static void Postfix_Blackboard_BoosterCollationMapping_Setter(ref AssetLookupTree.Blackboard.Blackboard __instance, ref Wotc.Mtga.Wrapper.CollationMapping value)
        {
            try
            {
                // After the mapping is stored, any collation other than None also sets this
                // blackboard's Language to zh-CN.
                if (value != Wotc.Mtga.Wrapper.CollationMapping.None)
                {
                    __instance.Language = "zh-CN";
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(MatchManager.PlayerInfo), "ScreenName", MethodType.Setter)]
        [HarmonyPrefix]
        static bool Prefix_MatchManager_PlayerInfo_ScreenName_Setter(PlayerInfo __instance, ref string value, ref string ____screenName)
        {
            try
            {
                // The raw name is stored first, so bots, an empty setting or no matching rule all
                // keep the original name; the game's setter is skipped unless an exception occurs.
                ____screenName = value;
                string playerNameReplacement = Configuration.PlayerNameReplacement.Value;
                if (!string.IsNullOrEmpty(playerNameReplacement))
                {
                    if (!value.Contains("#"))
                    {
                        // bot no need to replace
                        return false;
                    }
                    // The setting holds pattern=name pairs separated by semicolons, tried in
                    // order, and the first regex that matches wins. For example,
                    // "^Foo#=Hero;.*=Player" turns Foo#1234 into Hero and any other tagged name
                    // into Player. Pairs without exactly one = are skipped, and an invalid pattern
                    // throws into the catch, after which the game's setter runs with the original
                    // value.
                    string[] replacements = playerNameReplacement.Split(';');
                    foreach (string replacement in replacements)
                    {
                        string[] pair = replacement.Split('=');
                        if (pair.Length != 2) continue;
                        string pattern = pair[0];
                        string newName = pair[1];
                        if (Regex.IsMatch(value, pattern))
                        {
                            ____screenName = newName;
                            break;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        [HarmonyPatch(typeof(Wotc.Mtga.Cards.Text.Utilities), nameof(Wotc.Mtga.Cards.Text.Utilities.GetBoldedAbilityText))]
        [HarmonyPrefix]
        static bool Prefix_Utilities_GetBoldedAbilityText(ref string __result, ref string localizedText)
        {
            try
            {
                // Returning the localized text unchanged bypasses the game's bold markup for
                // ability text.
                __result = localizedText;
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        // show earn percentile at front screen
        [HarmonyPatch(typeof(RankDisplay), nameof(RankDisplay.CalculateRankMythicUpdate))]
        [HarmonyPostfix]
        static void Postfix_RankDisplay_CalculateRankMythicUpdate(ref Wizards.Mtga.FrontDoorModels.RankInfo playerRankInfo, ref TextMeshProUGUI ____mythicPlacementText)
        {
            try
            {
                // When a leaderboard place exists the game's placement text is left as is;
                // otherwise the percentile replaces it with two decimals, so 3.456 shows as 3.46%.
                if (playerRankInfo.mythicLeaderboardPlace > 0)
                {
                    return;
                }
                double mythicPercentile = playerRankInfo.mythicPercentile;
                ____mythicPlacementText.text = mythicPercentile.ToString("F2") + "%";
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(AssetPrepScene), "Init")]
        [HarmonyPostfix]
        static void Postfix_AssetPrepScene_Init(ref AssetPrepScreen ____assetPrepScreen)
        {
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                string versionString = string.Format("{0}.{1}", version.Major, version.Minor);
                ____assetPrepScreen.BuildVersionText.text = "velrator 汉化版 v" + versionString + "\n" + ____assetPrepScreen.BuildVersionText.text;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(Wotc.Mtga.DuelScene.Interactions.SubmitDeckWorkflow), "ApplyInteractionInternal")]
        [HarmonyPrefix]
        static bool Prefix_SubmitDeckWorkflow_ApplyInteractionInternal()
        {
            try
            {
                // 调用一下防止初始化
                try
                {
                    // The inner catch relies on Pantry.Get throwing ArgumentOutOfRangeException
                    // when the service is absent; every path returns true, so the game's deck
                    // submission still runs afterwards.
                    var registered = Wizards.Mtga.Pantry.Get<SceneUITransforms>();
                    if (registered != null)
                    {
                        Log.Debug("SideboardFix: SceneUITransforms service exists");
                        return true;
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    // 如果服务不存在，捕获该异常
                    Log.Debug("SideboardFix: SceneUITransforms service not found, creating GameObject");

                    // A new SceneUITransforms object gets three empty child transforms assigned to
                    // its private parent fields through reflection; the ?. skips any field name
                    // that is not found instead of throwing.
                    GameObject sceneUITransformsObj = new GameObject("SceneUITransforms");
                    SceneUITransforms sceneUITransforms = sceneUITransformsObj.AddComponent<SceneUITransforms>();

                    Transform contentParent = new GameObject("ContentParent").transform;
                    Transform popupsParent = new GameObject("PopupsParent").transform;
                    Transform overlayParent = new GameObject("OverlayParent").transform;

                    contentParent.SetParent(sceneUITransformsObj.transform, false);
                    popupsParent.SetParent(sceneUITransformsObj.transform, false);
                    overlayParent.SetParent(sceneUITransformsObj.transform, false);

                    Type sceneUITransformsType = typeof(SceneUITransforms);
                    sceneUITransformsType.GetField("_contentParent", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(sceneUITransforms, contentParent);
                    sceneUITransformsType.GetField("_popupsParent", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(sceneUITransforms, popupsParent);
                    sceneUITransformsType.GetField("_overlayParent", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(sceneUITransforms, overlayParent);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }
    }
}
