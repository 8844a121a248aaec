// Stand-in for the Unity engine (not Unity's code): uGUI InputField, written from the game's calls.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    // A click (or ActivateInputField) focuses the field; while focused it takes typed characters from
    // Keyboard.onTextInput and Backspace, Enter and Escape from the keyboard. The caret is always at the end.
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Integer = 1, Decimal = 2, Alphanumeric = 3, Name = 4, EmailAddress = 5 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] TouchScreenKeyboardType m_KeyboardType = TouchScreenKeyboardType.Default;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] EndEditEvent m_OnEndEdit = new EndEditEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] bool m_CustomCaretColor;
        [SerializeField] Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        [SerializeField] protected string m_Text = "";
        [SerializeField] float m_CaretBlinkRate = 0.85f;
        [SerializeField] int m_CaretWidth = 1;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] bool m_ShouldActivateOnSelect = true;

        [NonSerialized] OnValidateInput m_OnValidateInput;
        [NonSerialized] bool m_AllowInput, m_WasCanceled;
        [NonSerialized] string m_OriginalText = "";
        [NonSerialized] Keyboard m_Keyboard;

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public char asteriskChar { get => m_AsteriskChar; set { m_AsteriskChar = value; UpdateLabel(); } }
        public TouchScreenKeyboardType keyboardType { get => m_KeyboardType; set { m_KeyboardType = value; m_ContentType = ContentType.Custom; } }
        public LineType lineType { get => m_LineType; set { m_LineType = value; m_ContentType = ContentType.Custom; } }
        public InputType inputType { get => m_InputType; set { m_InputType = value; m_ContentType = ContentType.Custom; UpdateLabel(); } }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set { m_CharacterValidation = value; m_ContentType = ContentType.Custom; } }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool shouldActivateOnSelect { get => m_ShouldActivateOnSelect; set => m_ShouldActivateOnSelect = value; }
        public Color caretColor { get => m_CustomCaretColor ? m_CaretColor : (m_TextComponent != null ? m_TextComponent.color : m_CaretColor); set => m_CaretColor = value; }
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }
        /// <summary>
        /// The selection color, blink rate and caret width are only stored. Nothing draws a caret
        /// or a selection here, while uGUI renders both.
        /// </summary>
        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }
        public float caretBlinkRate { get => m_CaretBlinkRate; set => m_CaretBlinkRate = value; }
        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }
        public OnValidateInput onValidateInput { get => m_OnValidateInput; set => m_OnValidateInput = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit ??= new SubmitEvent(); set => m_OnSubmit = value; }
        public EndEditEvent onEndEdit { get => m_OnEndEdit ??= new EndEditEvent(); set => m_OnEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged ??= new OnChangeEvent(); set => m_OnValueChanged = value; }
        public bool isFocused => m_AllowInput;

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text.Substring(0, m_CharacterLimit), true);
            }
        }

        /// <summary>
        /// Setting the caret position is ignored, because the caret stays after the last character.
        /// uGUI moves the caret and the selection to the given index.
        /// </summary>
        public int caretPosition { get => m_Text.Length; set { } }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.Standard: Enforce(m_LineType, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                    case ContentType.Autocorrected: Enforce(m_LineType, InputType.AutoCorrect, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                    case ContentType.IntegerNumber: Enforce(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); break;
                    case ContentType.DecimalNumber: Enforce(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumbersAndPunctuation, CharacterValidation.Decimal); break;
                    case ContentType.Alphanumeric: Enforce(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.ASCIICapable, CharacterValidation.Alphanumeric); break;
                    case ContentType.Name: Enforce(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.Name); break;
                    case ContentType.EmailAddress: Enforce(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.EmailAddress, CharacterValidation.EmailAddress); break;
                    case ContentType.Password: Enforce(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                    case ContentType.Pin: Enforce(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); break;
                }
                UpdateLabel();
            }
        }

        void Enforce(LineType line, InputType input, TouchScreenKeyboardType keyboard, CharacterValidation validation)
        {
            m_LineType = line;
            m_InputType = input;
            m_KeyboardType = keyboard;
            m_CharacterValidation = validation;
        }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // A new text passes the same checks as typing: single-line fields drop line breaks, each character
        // goes through onValidateInput (or the content type's validation), and the limit cuts it short.
        void SetText(string value, bool sendCallback)
        {
            if (m_Text == value) return;
            value ??= "";
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            if (m_OnValidateInput != null || m_CharacterValidation != CharacterValidation.None)
            {
                string built = "";
                foreach (char ch in value)
                {
                    char c = m_OnValidateInput != null ? m_OnValidateInput(built, built.Length, ch) : Validate(built, built.Length, ch);
                    if (c != 0) built += c;
                }
                value = built;
            }
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Text ??= "";
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        // The label shows the text (as asterisks for a password); the placeholder shows while it is empty.
        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !isActiveAndEnabled || m_AllowInput) return;
            m_AllowInput = true;
            m_WasCanceled = false;
            m_OriginalText = m_Text;
            m_Keyboard = Keyboard.current;
            if (m_Keyboard != null) m_Keyboard.onTextInput += OnTextInput;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_Keyboard != null) m_Keyboard.onTextInput -= OnTextInput;
            m_Keyboard = null;
            if (m_WasCanceled) SetText(m_OriginalText, true);
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (m_ShouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) ActivateInputField();
        }

        protected virtual void Update()
        {
            if (!m_AllowInput) return;
            var k = Keyboard.current;
            if (k == null) return;
            if (k.escapeKey.wasPressedThisFrame)
            {
                m_WasCanceled = true;
                DeactivateInputField();
                return;
            }
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame)
            {
                if (m_LineType == LineType.MultiLineNewline) { if (!m_ReadOnly) Append('\n'); }
                else
                {
                    onSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    return;
                }
            }
            // Because this checks wasPressedThisFrame, holding Backspace removes one character per
            // press. uGUI's field keeps deleting while the key repeats.
            if (k.backspaceKey.wasPressedThisFrame && !m_ReadOnly && m_Text.Length > 0)
                Replace(m_Text.Substring(0, m_Text.Length - 1));
        }

        void OnTextInput(char c)
        {
            if (!m_AllowInput || m_ReadOnly || char.IsControl(c)) return;
            Append(c);
        }

        void Append(char input)
        {
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return;
            char c = m_OnValidateInput != null ? m_OnValidateInput(m_Text, m_Text.Length, input)
                : m_CharacterValidation != CharacterValidation.None ? Validate(m_Text, m_Text.Length, input) : input;
            if (c == 0) return;
            Replace(m_Text + c);
        }

        void Replace(string value)
        {
            m_Text = value;
            UpdateLabel();
            onValueChanged.Invoke(m_Text);
        }

        protected char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Integer:
                case CharacterValidation.Decimal:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && text.IndexOf('-') < 0) return ch;
                    if (ch == '.' && m_CharacterValidation == CharacterValidation.Decimal && text.IndexOf('.') < 0) return ch;
                    return (char)0;
                case CharacterValidation.Alphanumeric:
                    return ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' ? ch : (char)0;
                case CharacterValidation.Name:
                    if (char.IsLetter(ch))
                    {
                        bool wordStart = pos == 0 || text[pos - 1] == ' ';
                        return wordStart ? char.ToUpper(ch) : char.ToLower(ch);
                    }
                    if ((ch == ' ' || ch == '\'' || ch == '-') && pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'' && text[pos - 1] != '-') return ch;
                    return (char)0;
                case CharacterValidation.EmailAddress:
                    if (ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9') return ch;
                    if (ch == '@' && text.IndexOf('@') < 0) return ch;
                    if ("!#$%&'*+-/=?^_`{|}~.".IndexOf(ch) >= 0) return ch;
                    return (char)0;
                default:
                    return ch;
            }
        }
    }
}
