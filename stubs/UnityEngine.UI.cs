// Stand-in for Unity's UI and event system: only the members the mod calls. Nothing is drawn or laid out;
// a click is Button.onClick.Invoke() and a drag is IDragHandler.OnDrag, as Unity's event system calls them.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
    }

    public class Text : Graphic
    {
        public string text;
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call) => listeners.Add(call);

            public void Invoke()
            {
                foreach (Action call in listeners.ToArray()) call();
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredWidth, preferredHeight;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public bool childForceExpandWidth, childForceExpandHeight, childControlWidth, childControlHeight;
        public TextAnchor childAlignment;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public class PointerEventData
    {
        /// <summary>How far the pointer moved since the last drag event, in screen pixels.</summary>
        public Vector2 delta;
    }
}
