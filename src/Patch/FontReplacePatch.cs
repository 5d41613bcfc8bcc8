/*
 * Swaps TextMeshPro fonts and materials for the mod's replacement font held in ModManager. It
 * hooks the font and material setters and getters, the material-dirty refresh and the array
 * sizing, so any asset whose name is not on the keep list is replaced. NeedReplaceFont decides
 * which asset names are kept. GetChineseMaterial picks a popup, outline or default replacement
 * material from the source material's render queue and name. A card-textbox postfix also forces
 * the outline material for cards whose tags and object type match a fixed set.
 */
using HarmonyLib;
using MtgaMod.Config;
using MtgaMod.Helper;
using MtgaMod.Manager;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Cards.Parts.Textbox;

namespace MtgaMod.Patch
{
    class FontReplacePatch
    {
        [HarmonyPatch(typeof(TextMeshPro), nameof(TextMeshPro.LoadFontAsset))]
        [HarmonyPatch(typeof(TextMeshProUGUI), nameof(TextMeshProUGUI.LoadFontAsset))]
        [HarmonyPrefix]
        static void Prefix_TextMeshPro_LoadFontAsset(ref Material ___m_sharedMaterial, out Material __state)
        {
            __state = ___m_sharedMaterial;
        }

        [HarmonyPatch(typeof(TextMeshPro), nameof(TextMeshPro.SetMaterialDirty))]
        [HarmonyPatch(typeof(TextMeshProUGUI), nameof(TextMeshProUGUI.SetMaterialDirty))]
        [HarmonyPrefix]
        static void Prefix_TextMeshPro_SetMaterialDirty(ref TMP_Text __instance)
        {
            try
            {
                if (__instance.font == null || NeedReplaceFont(__instance.font.name))
                {
                    if (__instance.fontMaterial == null || !NeedReplaceFont(__instance.fontMaterial.name))
                    {
                        // The current material is read before the font is assigned, so
                        // GetChineseMaterial classifies the material the text had before the swap.
                        Material fontMaterial = __instance.fontMaterial;
                        __instance.font = ModManager.ChineseFont;
                        __instance.fontMaterial = GetChineseMaterial(fontMaterial);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// SetArraySizes is not accessible from here, so it is targeted by its name string instead
        /// of nameof.
        /// </summary>
        [HarmonyPatch(typeof(TextMeshPro), "SetArraySizes")]
        [HarmonyPrefix]
        static void Prefix_TextMeshPro_SetArraySizes(ref TextMeshPro __instance)
        {
            try
            {
                if (__instance.font == null || NeedReplaceFont(__instance.font.name))
                {
                    __instance.font = ModManager.ChineseFont;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.font), MethodType.Getter)]
        [HarmonyPostfix]
        static void Postfix_TMP_Text_font_Getter(ref TMP_FontAsset __result)
        {
            try
            {
                // As a getter postfix this changes what every caller sees, even while the stored
                // field still holds the game's font.
                if (__result == null || NeedReplaceFont(__result.name))
                {
                    __result = ModManager.ChineseFont;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.fontMaterial), MethodType.Getter)]
        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.fontSharedMaterial), MethodType.Getter)]
        [HarmonyPostfix]
        static void Postfix_TMP_Text_fontMaterial_Getter(ref Material __result)
        {
            try
            {
                if (__result == null || NeedReplaceFont(__result.name))
                {
                    // The original material, possibly null, is passed on so the popup and outline
                    // checks can still classify it; a null falls through both checks and gets the
                    // replacement font's default material.
                    __result = GetChineseMaterial(__result);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.font), MethodType.Setter)]
        [HarmonyPrefix]
        static void Prefix_TMP_Text_font_Setter(ref TMP_Text __instance, ref TMP_FontAsset value)
        {
            try
            {
                // Reassigning the ref parameter in a prefix changes the value the original setter
                // stores, so the replacement is what gets saved on the text.
                if (value == null || NeedReplaceFont(value.name))
                {
                    value = ModManager.ChineseFont;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.fontMaterial), MethodType.Setter)]
        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.fontSharedMaterial), MethodType.Setter)]
        [HarmonyPrefix]
        static void Prefix_TMP_Text_fontMaterial_Setter(ref Material value)
        {
            try
            {
                if (value == null || NeedReplaceFont(value.name))
                {
                    value = GetChineseMaterial(value);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(CDCPart_Textbox_SuperBase), "UpdateLabelMaterial")]
        [HarmonyPostfix]
        static void Postfix_CDCPart_Textbox_SuperBase_UpdateLabelMaterial(ref TMP_Text label, ref GreClient.CardData.ICardDataAdapter ____cachedModel)
        {
            try
            {
                // This runs after the game has chosen the label's material, so for matching cards
                // the outline material overrides that choice.
                if (NeedSetOutlineMaterial(____cachedModel))
                {
                    label.fontMaterial = ModManager.ChineseMaterialOutline;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        static bool NeedSetOutlineMaterial(GreClient.CardData.ICardDataAdapter card)
        {
            // Returns true only when the card carries at least one of two specific tags and its
            // object type is one of three specific values; a null card or a null tag list gives
            // false.
            if (card != null && card.Tags != null)
            {
                if (card.Tags.Contains(unchecked((MetaDataTag)(-1785849596))) || card.Tags.Contains(unchecked((MetaDataTag)(-2011966255))))
                {
                    return card.ObjectType.Equals((Wotc.Mtgo.Gre.External.Messaging.GameObjectType)1)
                      || card.ObjectType.Equals((Wotc.Mtgo.Gre.External.Messaging.GameObjectType)2)
                      || card.ObjectType.Equals((Wotc.Mtgo.Gre.External.Messaging.GameObjectType)8);
                }
            }
            return false;
        }
        static bool NeedReplaceFont(string assetName)
        {
            // An asset is kept when its name contains Phyrexian, Dragon or the configured font
            // name; a null or empty name is always replaced. For example, with FontName set to X,
            // "X SDF" is kept while "Title SDF" is replaced.
            return string.IsNullOrEmpty(assetName) || (!assetName.Contains("Phyrexian") && !assetName.Contains("Dragon") && !assetName.Contains(Configuration.FontName.Value));
        }

        static bool NeedReplaceMaterial(Material mat)
        {
            return mat != null && mat.name.Contains("Outline_Black");
        }

        static bool IsPopupMaterial(Material mat)
        {
            // A material counts as a popup when its render queue equals
            // ModManager.POPUP_RENDER_QUEUE or its name ends with " - Popup" in any letter case.
            return mat != null && (mat.renderQueue == ModManager.POPUP_RENDER_QUEUE || mat.name.EndsWith(" - Popup", System.StringComparison.OrdinalIgnoreCase));
        }

        static Material GetChineseMaterial(Material sourceMaterial)
        {
            // The popup check runs first, so a popup material whose name also contains
            // Outline_Black gets the popup replacement and not the outline one.
            if (IsPopupMaterial(sourceMaterial))
            {
                return ModManager.ChineseMaterialPopup;
            }

            if (!NeedReplaceMaterial(sourceMaterial))
            {
                return ModManager.ChineseFont.material;
            }

            return ModManager.ChineseMaterialOutline;
        }
    }
}
