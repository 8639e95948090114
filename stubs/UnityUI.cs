// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and
// TextMeshPro's TMP_Text: the controls' state and events, written from HearthSort's calls. Nothing
// is drawn; a click is onClick.Invoke() and a toggle is flipped through isOn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T value);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> listeners = new();
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void Invoke(T value) { foreach (var call in listeners.ToArray()) call(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }
    public interface IMoveHandler { void OnMove(AxisEventData eventData); }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class AxisEventData : BaseEventData { public MoveDirection moveDir { get; set; } }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Set only by direct assignment here, unlike Unity, where an EventSystem makes itself
        /// current when it becomes enabled.
        /// </summary>
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class RectMask2D : MonoBehaviour { }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool value;
        public ToggleEvent onValueChanged { get; set; } = new();
        public bool isOn { get => value; set { if (this.value == value) return; this.value = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => this.value = value;
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, BottomToTop }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public bool inertia { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new();
        /// <summary>
        /// Nothing here drags or scrolls, so velocity stays zero unless StopMovement resets it. In
        /// Unity, dragging and inertia change it.
        /// </summary>
        public Vector2 velocity { get; private set; }
        public void StopMovement() => velocity = Vector2.zero;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text { get; set; } = ""; }
}
