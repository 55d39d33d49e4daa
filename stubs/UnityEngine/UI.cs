// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: UI graphics and the pointer raycast.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        void Awake() { current = this; }
        void OnDestroy() { if (current == this) current = null; }

        /// <summary>
        /// The raycast-target graphics under the pointer whose objects are active, topmost first: a
        /// canvas with a higher sorting order is in front, and on one canvas a later graphic is.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Every live Graphic is tested directly here. In Unity, only canvases with a raycaster
            // such as GraphicRaycaster return UI hits.
            var hits = Object.Live.OfType<Graphic>()
                .Where(g => g.raycastTarget && g.isActiveAndEnabled && g.canvas != null && g.rectTransform.ScreenRect.Contains(eventData.position))
                .OrderByDescending(g => g.canvas.sortingOrder).ThenByDescending(g => g.m_order);
            foreach (var graphic in hits) raycastResults.Add(new RaycastResult { gameObject = graphic.gameObject });
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here, while Unity keeps it on the event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class RawImage : Graphic
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize }
        public ScaleMode uiScaleMode { get; set; }
    }

    public class GraphicRaycaster : EventSystems.UIBehaviour { }

    public class Selectable : EventSystems.UIBehaviour { }
}
