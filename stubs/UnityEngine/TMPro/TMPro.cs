// Stand-in for TextMeshPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset and their enums (they hold what is set on them).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }

    public class TMP_FontAsset : Object
    {
        /// <summary>The font's own material; a text without a shared material of its own uses it.</summary>
        public Material material;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private bool m_isRichText = true;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set => m_fontAsset = value;
        }

        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set => m_sharedMaterial = value;
        }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set => m_textAlignment = value;
        }

        public bool richText
        {
            get => m_isRichText;
            set => m_isRichText = value;
        }

        public TextWrappingModes textWrappingMode
        {
            get => m_TextWrappingMode;
            set => m_TextWrappingMode = value;
        }
    }

    /// <summary>
    /// Unlike TextMeshPro's component, this lays out and draws nothing and builds no text mesh; it
    /// only keeps the settings held by TMP_Text.
    /// </summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
