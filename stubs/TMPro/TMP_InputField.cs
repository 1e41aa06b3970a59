// Stand-in for TextMeshPro's TMP_InputField: text, character limit, focus and its select/deselect/change/submit events.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_InputField : Selectable
    {
        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2,
        }

        public sealed class SubmitEvent : UnityEvent<string> { }
        public sealed class SelectionEvent : UnityEvent<string> { }
        public sealed class OnChangeEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        private TMP_Text _textComponent;
        private Graphic _placeholder;

        public SubmitEvent onSubmit { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SelectionEvent onSelect { get; set; } = new();
        public SelectionEvent onDeselect { get; set; } = new();
        public OnChangeEvent onValueChanged { get; set; } = new();

        public LineType lineType { get; set; }

        /// <summary>0 means no limit.</summary>
        public int characterLimit { get; set; }

        public bool onFocusSelectAll { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = Color.white;
        public RectTransform textViewport { get; set; }

        public bool isFocused { get; private set; }

        /// <summary>Setting it shows it in the text component and raises onValueChanged when it changed.</summary>
        public string text
        {
            get => _text;
            set
            {
                value ??= string.Empty;
                if (characterLimit > 0 && value.Length > characterLimit) value = value[..characterLimit];
                if (value == _text) return;
                _text = value;
                ShowText();
                onValueChanged.Invoke(_text);
            }
        }

        public TMP_Text textComponent
        {
            get => _textComponent;
            set
            {
                _textComponent = value;
                ShowText();
            }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                ShowText();
            }
        }

        /// <summary>Applied to the text component and the placeholder.</summary>
        public TMP_FontAsset fontAsset
        {
            get => _textComponent != null ? _textComponent.font : null;
            set
            {
                if (_textComponent != null) _textComponent.font = value;
                if (_placeholder is TMP_Text placeholderText) placeholderText.font = value;
            }
        }

        /// <summary>Focuses the field, selecting it in the event system first if needed.</summary>
        public void ActivateInputField()
        {
            var events = EventSystem.current;
            if (events != null && events.currentSelectedGameObject != gameObject) events.SetSelectedGameObject(gameObject);
            isFocused = true;
        }

        /// <summary>Ends editing; the field stays selected in the event system.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        /// <summary>The event system selected this field.</summary>
        internal void OnSelected()
        {
            onSelect.Invoke(_text);
            isFocused = true;
        }

        /// <summary>The event system selected something else.</summary>
        internal void OnDeselected()
        {
            DeactivateInputField();
            onDeselect.Invoke(_text);
        }

        /// <summary>One typed character, at the end of the text, within the character limit.</summary>
        internal void Type(char c)
        {
            if (c == '\n' && lineType != LineType.MultiLineNewline) return;
            if (characterLimit > 0 && _text.Length >= characterLimit) return;
            text = _text + c;
        }

        /// <summary>Enter: a single-line field submits its text and ends editing.</summary>
        internal void Enter()
        {
            if (lineType == LineType.MultiLineNewline)
            {
                Type('\n');
                return;
            }
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        private void ShowText()
        {
            if (_textComponent != null) _textComponent.text = _text;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }
    }
}
