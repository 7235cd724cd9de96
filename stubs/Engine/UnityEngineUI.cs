// Plain stand-in of the Unity UI, events and event-system API that src/ calls (the engine can't be had
// here): the components hold their values, and a button's click runs its listeners. Nothing is drawn;
// the host (player/) reads the values and presses the buttons.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        internal List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : Behaviour
    {
        public UnityEvent onClick { get; private set; } = new UnityEvent();

        /// <summary>Each copy gets listeners of its own.</summary>
        internal override Component CopyTo(GameObject owner)
        {
            var copy = (Button)base.CopyTo(owner);
            copy.onClick = new UnityEvent { listeners = new List<UnityAction>(onClick.listeners) };
            return copy;
        }
    }

    public class Slider : Behaviour
    {
        float max = 1, current;

        public float maxValue
        {
            get => max;
            set { max = value; this.value = current; }
        }

        public float value
        {
            get => current;
            set => current = Math.Clamp(value, 0, Math.Max(0, max));
        }
    }

    public class ScrollRect : Behaviour
    {
        float position = 1;

        /// <summary>1 is the top of the list, 0 its bottom.</summary>
        public float verticalNormalizedPosition
        {
            get => position;
            set => position = Mathf.Clamp01(value);
        }
    }

    public class LayoutElement : Behaviour
    {
        public float flexibleHeight;
    }

    public class ContentSizeFitter : Behaviour { }
}
