// Stand-in for Unity UI (UnityEngine.UI): graphics with a colour, images, buttons whose click
// invokes onClick, and scrollbars. Nothing is drawn; StandInHost clicks and reads them.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Ignores eventData, so any pointer button clicks; Unity's Button reacts only to the
            // left button.
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class Scrollbar : Selectable
    {
        /// <summary>
        /// Only TopToBottom exists here; Unity's enum also has LeftToRight, RightToLeft and
        /// BottomToTop.
        /// </summary>
        public enum Direction { TopToBottom }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float m_Value;

        public float size = 0.2f;
        public Direction direction;
        public RectTransform handleRect;

        public float value
        {
            get => m_Value;
            set
            {
                float v = value < 0f ? 0f : value > 1f ? 1f : value;
                if (v == m_Value) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }

        public ScrollEvent onValueChanged { get; } = new ScrollEvent();
    }
}
