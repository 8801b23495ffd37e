// Stand-in for the TextMesh Pro package (namespace TMPro): text components keep their text; preferred sizes come from its length.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        static readonly Regex tags = new Regex("<[^<>]*>");
        [SerializeField] protected string m_text = "";
        public float fontSize = 36f;
        public bool richText = true;

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (m_text != value)
                {
                    m_text = value ?? "";
                    SetVerticesDirty();
                }
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public Vector2 GetPreferredValues()
        {
            return GetPreferredValues(m_text);
        }

        // Each character is half the font size wide, each line 1.2 font sizes high; rich-text tags take no room.
        public Vector2 GetPreferredValues(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return Vector2.zero;
            }
            // Any text between angle brackets is dropped as a tag here, while TextMesh Pro hides
            // only tags it recognises and shows other bracketed text.
            var lines = (richText ? tags.Replace(text, "") : text).Split('\n');
            var longest = 0;
            foreach (var line in lines)
            {
                longest = Math.Max(longest, line.TrimEnd('\r').Length);
            }
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] string m_Text = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? "";
                if (m_Text != value)
                {
                    m_Text = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }
}
