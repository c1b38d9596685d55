// Stand-in for UnityEngine.UI's selectables: Button and the legacy InputField (focus is settable here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
    }

    public class Button : Selectable
    {
    }

    public class InputField : Selectable
    {
        // Stand-in only setter: whether the field has the keyboard.
        public bool isFocused { get; set; }
    }
}
