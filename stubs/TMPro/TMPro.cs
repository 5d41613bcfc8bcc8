// Stand-in for TextMeshPro: font assets, texts with their font and material, and the dropdown.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        private Material _material;

        // The font's own material, with a blank atlas texture.
        public Material material
        {
            get => _material ??= new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material", mainTexture = new Texture() };
            set => _material = value;
        }
    }

    public enum HorizontalAlignmentOptions
    {
        Left,
        Center,
        Right
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        protected TMP_FontAsset m_fontAsset;
        protected Material m_sharedMaterial;

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                m_fontAsset = value;
                LoadFontAsset();
            }
        }

        public Material fontMaterial
        {
            // Returns the shared material itself, whereas TextMeshPro's getter gives the text its
            // own instance copy.
            get => m_sharedMaterial;
            set
            {
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial;
            set
            {
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        public float fontSize { get; set; } = 36;
        public HorizontalAlignmentOptions horizontalAlignment { get; set; }
        public string text { get; set; }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        // Takes the font's material when the text has none.
        public abstract void LoadFontAsset();

        public abstract void SetMaterialDirty();
    }

    public class TextMeshPro : TMP_Text
    {
        public override void LoadFontAsset()
        {
            m_sharedMaterial ??= m_fontAsset?.material;
            SetMaterialDirty();
        }

        /// <summary>
        /// Does nothing here, whereas TextMeshPro marks the material for a rebuild.
        /// </summary>
        public override void SetMaterialDirty()
        {
        }

        // Sizes the character buffers for the text to render: one per character.
        public int SetArraySizes(int[] unicodeChars)
        {
            return unicodeChars.Length;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public override void LoadFontAsset()
        {
            m_sharedMaterial ??= m_fontAsset?.material;
            SetMaterialDirty();
        }

        public override void SetMaterialDirty()
        {
        }
    }

    public class TMP_Dropdown : MonoBehaviour
    {
        private int _value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        public int value
        {
            get => _value;
            set
            {
                // Stores any value and fires on change, whereas TextMeshPro's dropdown first
                // clamps the value to the range of its options.
                if (_value != value)
                {
                    _value = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }
    }
}
