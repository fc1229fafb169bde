// Stand-in for Unity's UI and its events: the components hold their settings, and buttons and
// sliders call their listeners; nothing is drawn.
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction _listeners;
        public void AddListener(UnityAction call) => _listeners += call;
        public void Invoke() => _listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> _listeners;
        public void AddListener(UnityAction<T0> call) => _listeners += call;
        public void Invoke(T0 arg0) => _listeners?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    /// <summary>The base of the UI components, which bring a RectTransform.</summary>
    public class UIBehaviour : MonoBehaviour { }

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public class Outline : UIBehaviour
    {
        /// <summary>
        /// Unity's Outline starts with half-transparent black and a distance of (1, -1); here the
        /// colour is opaque black and the distance is zero.
        /// </summary>
        public Color effectColor = Color.black;
        public Vector2 effectDistance;
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }

        private float _value;
        public RectTransform fillRect, handleRect;
        public Direction direction;
        public float minValue, maxValue = 1f;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        // Clamped to the range; a change calls the listeners.
        public float value
        {
            get => _value;
            set
            {
                float clamped = Math.Clamp(value, minValue, maxValue);
                if (clamped == _value) return;
                _value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }
}
