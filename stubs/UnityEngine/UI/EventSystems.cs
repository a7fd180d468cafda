// Stands in for the engine's UnityEngine.EventSystems (EventSystem, PointerEventData, RaycastResult, pointer handler interfaces): a plain stand-in, not the real thing.
// Raycasts are computed from the RectTransforms of the UI graphics; no input module sends events.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // The most recently made event system that is alive, enabled and active.
        public static EventSystem current
        {
            get
            {
                List<EventSystem> systems = LiveObjects<EventSystem>();
                for (int i = systems.Count - 1; i >= 0; i--)
                {
                    EventSystem system = systems[i];
                    if (system.enabled && system.gameObject.activeInHierarchy)
                    {
                        return system;
                    }
                }
                return null;
            }
        }

        // Nothing here selects a UI object.
        public GameObject currentSelectedGameObject
        {
            // This is always null, unlike Unity, where it returns the object set by
            // SetSelectedGameObject or by an input module.
            get { return null; }
        }

        // Hits every raycast-target graphic under an enabled canvas whose rect (and every enclosing
        // RectMask2D) contains the pointer position, top-most first: higher canvas sorting order,
        // then later in the hierarchy.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            List<Hit> hits = new List<Hit>();
            // Every live graphic is tested whether or not its canvas has a GraphicRaycaster,
            // unlike Unity, where only enabled raycaster modules give hits; Unity also fills in
            // distance, module and depth for each result, but here only gameObject is set.
            foreach (Graphic graphic in LiveObjects<Graphic>())
            {
                if (!graphic.raycastTarget || !graphic.enabled || !graphic.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Canvas canvas = graphic.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.enabled)
                {
                    continue;
                }
                Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                RectTransform rect = graphic.rectTransform;
                if (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, eventData.position, cam))
                {
                    continue;
                }
                if (ClippedByMask(graphic.transform, eventData.position, cam))
                {
                    continue;
                }
                hits.Add(new Hit { Graphic = graphic, SortingOrder = canvas.sortingOrder, Path = HierarchyPath(graphic.transform) });
            }
            hits.Sort(CompareTopFirst);
            foreach (Hit hit in hits)
            {
                raycastResults.Add(new RaycastResult { gameObject = hit.Graphic.gameObject });
            }
        }

        private sealed class Hit
        {
            public Graphic Graphic;
            public int SortingOrder;
            public List<int> Path;
        }

        private static bool ClippedByMask(Transform t, Vector2 position, Camera cam)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                RectMask2D mask = p.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled && p is RectTransform rect
                    && !RectTransformUtility.RectangleContainsScreenPoint(rect, position, cam))
                {
                    return true;
                }
            }
            return false;
        }

        // Sibling indices from the root down; a later path is drawn later, so it is on top.
        private static List<int> HierarchyPath(Transform t)
        {
            List<int> path = new List<int>();
            for (Transform p = t; p != null; p = p.parent)
            {
                path.Insert(0, p.GetSiblingIndex());
            }
            return path;
        }

        private static int CompareTopFirst(Hit a, Hit b)
        {
            if (a.SortingOrder != b.SortingOrder)
            {
                return b.SortingOrder.CompareTo(a.SortingOrder);
            }
            int n = System.Math.Min(a.Path.Count, b.Path.Count);
            for (int i = 0; i < n; i++)
            {
                if (a.Path[i] != b.Path[i])
                {
                    return b.Path[i].CompareTo(a.Path[i]);
                }
            }
            return b.Path.Count.CompareTo(a.Path.Count);
        }
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left = 0
        }

        public PointerEventData(EventSystem eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IScrollHandler
    {
        void OnScroll(PointerEventData eventData);
    }
}
