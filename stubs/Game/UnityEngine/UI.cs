// Stand-in for Unity's uGUI (Canvas, GraphicRaycaster, Image) and EventSystems: plain holders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera);
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current;
        // The pointer is over a UI object when a raycast filter under it accepts the point.
        public bool IsPointerOverGameObject()
        {
            // Unity raycasts UI graphics through its raycasters; this stub only asks each
            // ICanvasRaycastFilter component about the mouse position.
            foreach (ICanvasRaycastFilter filter in Object.FindObjectsOfType<Component>().OfType<ICanvasRaycastFilter>())
                if (filter.IsRaycastLocationValid(Input.mousePosition, null)) return true;
            return false;
        }
    }

    static class Linq { public static IEnumerable<T> OfType<T>(this IEnumerable<Component> items) { foreach (var i in items) if (i is T t) yield return t; } }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }
    public sealed class Image : Graphic { }
    public sealed class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        /// <summary>
        /// No listener can be added here, unlike Unity's AddListener, so Invoke runs nothing.
        /// </summary>
        readonly System.Collections.Generic.List<System.Action> calls = new System.Collections.Generic.List<System.Action>();
        public void Invoke() { foreach (var a in calls.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public sealed class Button : Behaviour { public UnityEngine.Events.UnityEvent onClick = new UnityEngine.Events.UnityEvent(); }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public PointerEventData(EventSystem system) { }
    }
}
