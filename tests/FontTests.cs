/*
 * Checks the mod's Chinese font replacement on TextMeshPro texts. Any game font given to a text
 * ends up as the Chinese font from Game's test bundle, with that font's material. Popup and
 * outline materials get their own Chinese copies, and two special fonts stay as assigned. Card
 * textboxes choose the outline material from the card's tags and object type.
 */
using GreClient.CardData;
using HarmonyLib;
using MtgaMod.Manager;
using TMPro;
using UnityEngine;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Cards.Parts.Textbox;
using Wotc.Mtgo.Gre.External.Messaging;
using Xunit;

namespace MtgaMod.Tests
{
    [Collection("Game")]
    public class FontTests
    {
        private static readonly Shader Shader = Shader.Find("TextMeshPro/Distance Field");

        [Fact]
        public void GameTexts_EndWithTheChineseFontAndItsMaterial()
        {
            // The bundle Game writes lists the single asset testfont SDF.
            Assert.Equal("testfont SDF", ModManager.ChineseFont.name);
            // Both text classes are checked, since each has its own LoadFontAsset.
            foreach (var text in new TMP_Text[] { new GameObject("Label").AddComponent<TextMeshPro>(), new GameObject("Label").AddComponent<TextMeshProUGUI>() })
            {
                text.font = new TMP_FontAsset { name = "Beleren SDF" };
                Assert.Same(ModManager.ChineseFont, Traverse.Create(text).Field("m_fontAsset").GetValue());
                Assert.Same(ModManager.ChineseFont.material, Traverse.Create(text).Field("m_sharedMaterial").GetValue());

                // A text that the scene gave a game font and material reads as Chinese too.
                Traverse.Create(text).Field("m_fontAsset").SetValue(new TMP_FontAsset { name = "Beleren SDF" });
                Traverse.Create(text).Field("m_sharedMaterial").SetValue(new Material(Shader) { name = "Beleren SDF Material" });
                // The fields were set past the setters, so these reads show that the getters
                // themselves give the Chinese font and material.
                Assert.Same(ModManager.ChineseFont, text.font);
                Assert.Same(ModManager.ChineseFont.material, text.fontMaterial);
                Assert.Same(ModManager.ChineseFont.material, text.fontSharedMaterial);
            }
        }

        [Fact]
        public void PopupAndOutlineMaterials_GetTheirChineseCopies_AndPhyrexianAndDragonFontsStay()
        {
            var text = new GameObject("Label").AddComponent<TextMeshProUGUI>();

            // A material named as a popup, or one with render queue 3001, maps to the popup copy,
            // which keeps queue 3001.
            text.fontMaterial = new Material(Shader) { name = "Beleren SDF - Popup" };
            Assert.Same(ModManager.ChineseMaterialPopup, text.fontMaterial);
            Assert.Equal(3001, text.fontMaterial.renderQueue);
            text.fontSharedMaterial = new Material(Shader) { name = "Beleren SDF", renderQueue = 3001 };
            Assert.Same(ModManager.ChineseMaterialPopup, text.fontSharedMaterial);
            // The Outline_Black name maps to the outline copy.
            text.fontMaterial = new Material(Shader) { name = "Beleren SDF Outline_Black" };
            Assert.Same(ModManager.ChineseMaterialOutline, text.fontMaterial);
            // The popup copy is a material separate from the font's own.
            Assert.NotSame(ModManager.ChineseFont.material, ModManager.ChineseMaterialPopup);

            // These two fonts are left as assigned.
            foreach (var name in new[] { "Phyrexian SDF", "Dragon SDF" })
            {
                var font = new TMP_FontAsset { name = name };
                text.font = font;
                Assert.Same(font, text.font);
            }
        }

        [Fact]
        public void CardText_OfTaggedCardsOfTypes1_2And8_GetsTheOutlineMaterial()
        {
            var textbox = new GameObject("Textbox").AddComponent<CDCPart_Textbox_SuperBase>();
            var label = new GameObject("Label").AddComponent<TextMeshPro>();
            void Show(int tag, int objectType) => textbox.SetModel(new CardData { Tags = new[] { (MetaDataTag)tag }, ObjectType = (GameObjectType)objectType }, label);

            // Only the tagged cases with types 1 and 8 get the outline. The same tag on type 3,
            // and type 2 with tag 0, keep the font's material.
            Show(-1785849596, 1);
            Assert.Same(ModManager.ChineseMaterialOutline, label.fontMaterial);
            Show(-2011966255, 8);
            Assert.Same(ModManager.ChineseMaterialOutline, label.fontMaterial);
            Show(-2011966255, 3);
            Assert.Same(ModManager.ChineseFont.material, label.fontMaterial);
            Show(0, 2);
            Assert.Same(ModManager.ChineseFont.material, label.fontMaterial);
        }
    }
}
