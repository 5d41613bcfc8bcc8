/*
 * Lazily loads the mod's font from an asset bundle in the font directory and builds two
 * TextMeshPro materials from it, caching all three in static fields. Each getter locks on
 * typeof(ModManager); the material getters read ChineseFont inside their own lock, which works
 * because .NET monitors are re-entrant on the same thread. ChineseFont reads
 * Configuration.FontName, so InitConfig has to run before any of these getters.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using Wotc.Mtgo.Gre.External.Messaging;
using MtgaMod.Config;
using MtgaMod.Helper;

namespace MtgaMod.Manager
{
    internal static class ModManager
    {
        private static TMP_FontAsset _modFont;
        private static Material _modMaterialPopup;
        private static Material _modMaterialOutline;

        public static TMP_FontAsset ChineseFont
        {
            get
            {
                lock(typeof(ModManager))
                {
                    if (_modFont == null)
                    {
                        var fontName = Configuration.FontName.Value;
                        var fontPath = Path.Combine(DirectoryHelper.FontDirectory, fontName);
                        Log.Debug("尝试加载字体：" + fontPath);
                        // When the bundle cannot be loaded the getter returns null, and because
                        // _modFont stays null the load is tried again on the next access.
                        var bundle = AssetBundle.LoadFromFile(fontPath);
                        if (bundle == null)
                        {
                            Log.Debug("没找到字体：" + fontPath);
                            return _modFont;
                        }
                        // The asset name is the configured file name plus " SDF"; with the default
                        // setting that is "sourcehansans-medium SDF".
                        _modFont = bundle.LoadAsset<TMP_FontAsset>(fontName + " SDF");
                        Log.Debug("成功加载字体：" + fontName + " SDF");
                    }
                }
                return _modFont;
            }
        }
        public static Material ChineseMaterialPopup
        {
            get
            {
                lock (typeof(ModManager))
                {
                    // Rebuilt when missing or when its texture is gone; Unity's null comparison
                    // also counts destroyed objects as null.
                    if (_modMaterialPopup == null || _modMaterialPopup.mainTexture == null)
                    {
                        // Without a loaded font nothing is built and null is returned, so callers
                        // must handle a null material.
                        if (ChineseFont != null && ChineseFont.material != null)
                        {
                            _modMaterialPopup = new Material(ChineseFont.material);
                            // The queue value is copied at creation time, so changing
                            // POPUP_RENDER_QUEUE later does not affect a material already built.
                            _modMaterialPopup.renderQueue = POPUP_RENDER_QUEUE;
                        }
                    }
                }
                return _modMaterialPopup;
            }
        }

        /// <summary>
        /// 中文轮廓字体：白色前景(厚度0.2)、黑色背景
        /// </summary>
        public static Material ChineseMaterialOutline
        {
            get
            {
                lock (typeof(ModManager))
                {
                    // Same rebuild rule as the popup material: missing, destroyed or without a
                    // texture.
                    if (_modMaterialOutline == null || _modMaterialOutline.mainTexture == null)
                    {
                        if (ChineseFont != null && ChineseFont.material != null)
                        {
                            // Copies the font material first so that the shader property changes
                            // below leave the shared font material untouched.
                            _modMaterialOutline = new Material(ChineseFont.material);
                            _modMaterialOutline.name = ChineseFont.name + " Outline_Material";
                            _modMaterialOutline.shader = Shader.Find("TextMeshPro/Distance Field");
                            _modMaterialOutline.SetColor("_FaceColor", Color.white); 
                            _modMaterialOutline.SetFloat("_FaceDilate", 0.2f);
                            _modMaterialOutline.SetColor("_OutlineColor", Color.black);
                            _modMaterialOutline.SetFloat("_OutlineWidth", 0.232f);
                            _modMaterialOutline.SetFloat("_OutlineSoftness", 0);
                            _modMaterialOutline.EnableKeyword("UNDERLAY_ON");
                            _modMaterialOutline.SetColor("_UnderlayColor", Color.black);
                            _modMaterialOutline.SetFloat("_UnderlayOffsetX", 0.203f);
                            _modMaterialOutline.SetFloat("_UnderlayOffsetY", -0.28f);
                            _modMaterialOutline.SetFloat("_UnderlayDilate", 1);
                            _modMaterialOutline.SetFloat("_UnderlaySoftness", 0);
                            _modMaterialOutline.SetFloat("_WeightBold", 0.15f);
                            _modMaterialOutline.SetFloat("_ScaleRatioA", 0.8f);
                            _modMaterialOutline.SetFloat("_ScaleRatioB", 0.61f);
                            _modMaterialOutline.SetFloat("_ScaleRatioC", 0.477f);
                            _modMaterialOutline.SetFloat("_GradientScale", 5);
                        }
                    }
                }
                return _modMaterialOutline;
            }
        }
        /// <summary>
        /// Not assigned in this class; it stays null until other code sets it.
        /// </summary>
        public static Dictionary<CardRarity, string> RarityNameMap { get; set; }
        internal static void InitConfig(ConfigFile config)
        {
            Log.Debug("开始初始化配置");
            // Must run before ChineseFont or any setting is read, because every Configuration
            // property is null until this call.
            Configuration.Initialization(config);
            Log.Debug("配置初始化完成");
        }

        public static bool IgnoreModUpdate { get; set; } = false;
        /// <summary>
        /// A mutable static field rather than a constant; ChineseMaterialPopup reads it each time
        /// it builds the popup material.
        /// </summary>
        public static int POPUP_RENDER_QUEUE = 3001;

    }
}
