// A stand-in for Unity's UI, TextMesh Pro and events: the widgets the client wires and the host presses.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = new(1, 1, 1, 1);
        public RectTransform rectTransform => transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new();

        /// <summary>A click, as a pointer would give it: nothing while hidden or not interactable.</summary>
        public bool Click()
        {
            if (!IsInteractable()) return false;
            onClick.Invoke();
            return true;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = string.Empty;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : UnityEngine.UI.Selectable
    {
        public sealed class SubmitEvent : UnityEvent<string> { }

        public string text { get; set; } = string.Empty;
        public SubmitEvent onSubmit { get; } = new();

        /// <summary>Enter in the field, as a keyboard would give it: nothing while hidden or not interactable.</summary>
        public bool Submit()
        {
            if (!IsInteractable()) return false;
            onSubmit.Invoke(text);
            return true;
        }
    }
}
