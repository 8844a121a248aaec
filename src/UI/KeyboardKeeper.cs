using System;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Sits on every field UiKit.Input makes. While Blocked answers true (PoolKeyboard sets it to
    /// "the game's own keyboard is switched on"), the field is not allowed to keep focus, so the
    /// system's keyboard is never raised over the game's. With no Blocked set it does nothing.
    /// </summary>
    public class KeyboardKeeper : MonoBehaviour
    {
        public Func<bool> Blocked { get; set; }

        InputField field;

        void Awake() => field = GetComponent<InputField>();

        void LateUpdate()
        {
            if (field && field.isFocused && Blocked != null && Blocked())
                field.DeactivateInputField();
        }
    }
}
