/*
 * Narrows the language choices in the graphics settings dropdown and in the birthday login panel
 * to two entries, en-US and ja-JP. The ja-JP entry is shown under the Simplified Chinese name, so
 * that locale slot is presented as Chinese. The dropdown prefix rebuilds the game's language map
 * through reflection and access to private members. The native-name postfix renames the display
 * text that the rebuild reads back.
 */
using System.Collections.Generic;
using HarmonyLib;
using MtgaMod.Helper;
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.Events;
using Wotc.Mtga.DuelScene.UI;
using Wotc.Mtga.Login;

namespace MtgaMod.Patch
{
    class LanguageSelectionPatch
    {
        [HarmonyPatch(typeof(SettingsPanelGraphics), nameof(SettingsPanelGraphics.ResetLanguageDropdown))]
        [HarmonyPrefix]
        static bool Prefix_SettingsPanelGraphics_ResetLanguageDropdown(ref SettingsPanelGraphics __instance, ref TMP_Dropdown ____languageDropDown, ref Dictionary<string, string> ___Languages)
        {
            try
            {
                MethodInfo method = typeof(SettingsPanelGraphics).GetMethod("OnLanguageDropdown", BindingFlags.Instance | BindingFlags.NonPublic);
                // The private OnLanguageDropdown handler is rebuilt as a delegate bound to this
                // instance, so it compares equal to the registered listener; removing it first
                // keeps the value changes below from triggering a language switch.
                UnityAction<int> unityAction = (UnityAction<int>)Delegate.CreateDelegate(typeof(UnityAction<int>), __instance, method);
                ____languageDropDown.onValueChanged.RemoveListener(unityAction);
                ___Languages.Clear();
                Traverse getNativeLanguageValue = Traverse.Create(__instance).Method("GetNativeLanguageValue", new Type[] { typeof(string) });
                foreach (string language in new List<string>() { "en-US", "ja-JP" })
                {
                    // This call passes through the postfix below, so ja-JP comes back as 简体中文 and
                    // becomes that option's key; the dictionary maps display name to locale code,
                    // and a duplicate display name makes Add throw, which falls back to the game's
                    // method.
                    string nativeLanguage = (string)getNativeLanguageValue.GetValue(new object[] { language });
                    ___Languages.Add(nativeLanguage, language);
                }
                List<TMP_Dropdown.OptionData> options = (from s in ___Languages
                                                         select new TMP_Dropdown.OptionData(s.Key)).ToList();
                ____languageDropDown.options = options;
                // The value is first reset to index 0 (en-US) and moves only when the saved client
                // language is found; a result of -1, as for a saved language outside the two
                // listed, leaves English selected.
                ____languageDropDown.value = 0;
                int dropDownIndexOfLanguage = (int)Traverse.Create(__instance).Method("GetDropDownIndexOfLanguage", new Type[] { typeof(string) }).GetValue(new object[] { MDNPlayerPrefs.PLAYERPREFS_ClientLanguage });
                if (dropDownIndexOfLanguage != -1)
                {
                    ____languageDropDown.value = dropDownIndexOfLanguage;
                }
                // The listener is reattached only after the value is final, so later user choices
                // reach the handler again without the rebuild itself firing it.
                ____languageDropDown.onValueChanged.AddListener(unityAction);
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        [HarmonyPatch(typeof(SettingsPanelGraphics), nameof(SettingsPanelGraphics.GetNativeLanguageValue))]
        [HarmonyPostfix]
        static void Postfix_SettingsPanelGraphics_GetNativeLanguageValue(ref string __result)
        {
            try
            {
                if (__result == "日本語")
                {
                    __result = "简体中文";
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
        //birthday login page 
        [HarmonyPatch(typeof(BirthLanguagePanel), "SetUpLanguages")]
        [HarmonyPrefix]
        static bool Prefix_BirthLanguagePanel_SetUpLanguages(ref List<string> __result, ref Dictionary<int, string> ____indexToLanguage, ref Dictionary<string, int> ____languageToIndex)
        {
            try
            {
                List<string> languageList = new List<string>();
                List<string> locList = new List<string>() { "en-US", "ja-JP" };
                for (var i = 0; i < locList.Count; i++)
                {
                    // Any entry other than en-US is shown as 简体中文; both index maps are written
                    // through the indexer, so repeated calls overwrite entries instead of throwing
                    // on duplicates.
                    string nativeLangStr = locList[i].Equals("en-US") ? "English" : "简体中文";
                    ____indexToLanguage[i] = locList[i];
                    ____languageToIndex[locList[i]] = i;
                    languageList.Add(nativeLangStr);
                }
                __result = languageList;
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }
    }
}
