// Stand-in for Unity UI (Selectable, Button, InputField): Button.onClick runs its listeners; InputField holds its text, reports changes and end of edit, and tracks focus through the EventSystem.
using System;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None = 0
        }

        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None = 0
        }

        public Transition transition { get; set; }
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }

        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        /// <summary>
        /// Nothing here handles a pointer click, so listeners run only when onClick.Invoke is
        /// called; Unity's Button invokes them on a click or submit.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2
        }

        public enum LineType
        {
            SingleLine = 0
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string u_text = "";
        private bool u_focused;

        public Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public bool isFocused => u_focused;

        public string text
        {
            get { return u_text; }
            set
            {
                string v = Filter(value ?? "");
                if (textComponent != null)
                {
                    textComponent.text = v;
                }
                if (v == u_text)
                {
                    return;
                }
                u_text = v;
                onValueChanged.Invoke(v);
            }
        }

        private string Filter(string value)
        {
            if (contentType == ContentType.IntegerNumber)
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in value)
                {
                    if (char.IsDigit(c) || (c == '-' && sb.Length == 0))
                    {
                        sb.Append(c);
                    }
                }
                value = sb.ToString();
            }
            if (lineType == LineType.SingleLine)
            {
                value = value.Replace("\n", "").Replace("\r", "");
            }
            return characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
        }

        // Focus needs an EventSystem, as in Unity: the field becomes its selected object.
        public void ActivateInputField()
        {
            if (EventSystem.current == null)
            {
                return;
            }
            Select();
            // Focus is set at once here; Unity's ActivateInputField defers it to the field's next
            // update, so isFocused turns true a frame later.
            u_focused = true;
        }

        internal void u_EndEdit()
        {
            if (!u_focused)
            {
                return;
            }
            u_focused = false;
            onEndEdit.Invoke(u_text);
        }
    }
}
