// Stand-in for Unity's UI and TextMeshPro: the elements hold what is set on them and run their
// listeners. Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple
        }

        public Sprite sprite;
        public Type type;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public struct ColorBlock
    {
    }

    public class Selectable : MonoBehaviour
    {
        public ColorBlock colors;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public enum TextAlignmentOptions
    {
        Center
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum ContentType
        {
            IntegerNumber
        }

        public enum LineType
        {
            SingleLine
        }

        /// <summary>
        /// A text event whose listeners run in the order added.
        /// </summary>
        public class TextEvent
        {
            private readonly List<Action<string>> m_listeners = new List<Action<string>>();

            public void AddListener(Action<string> listener) => m_listeners.Add(listener);

            public void Invoke(string value)
            {
                foreach (Action<string> listener in m_listeners.ToArray())
                {
                    listener(value);
                }
            }
        }

        private string m_text = "";

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public ContentType contentType;
        public LineType lineType;
        public int characterLimit;
        public TextEvent onValueChanged = new TextEvent();

        /// <summary>
        /// Raised by the host when editing ends.
        /// </summary>
        public TextEvent onEndEdit = new TextEvent();

        public string text
        {
            get => m_text;
            set
            {
                // onValueChanged is raised even when the text does not change; TMP_InputField
                // returns early and raises nothing when the new text equals the old.
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(m_text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            m_text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
            if (textComponent != null)
            {
                textComponent.text = m_text;
            }
        }
    }
}
