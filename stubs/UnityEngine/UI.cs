// Stand-in for Unity's UI packages (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems)
// and TextMeshPro (TMPro): the toggle, text and input field components the menu is built from.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in m_listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        bool m_isOn;

        public bool isOn
        {
            get => m_isOn;
            // Unlike Unity's Toggle, this setter updates no checkmark graphic or toggle group and
            // only notifies listeners when the value changes.
            set { if (m_isOn == value) return; m_isOn = value; onValueChanged.Invoke(value); }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UIBehaviour
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
    }

    public class TMP_InputField : UIBehaviour
    {
        public string text = "";
    }
}
