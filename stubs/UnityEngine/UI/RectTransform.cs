// Stands in for the engine's UnityEngine.RectTransform and RectTransformUtility: a plain stand-in, not the real thing.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition = new Vector2(0f, 0f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        // The local x/y this rect last wrote, to tell when localPosition was set from outside.
        private bool _written;
        private float _lastX, _lastY;

        public Vector2 anchorMin
        {
            get { return _anchorMin; }
            set { Sync(); _anchorMin = value; Relayout(); }
        }

        public Vector2 anchorMax
        {
            get { return _anchorMax; }
            set { Sync(); _anchorMax = value; Relayout(); }
        }

        public Vector2 pivot
        {
            get { return _pivot; }
            set { Sync(); _pivot = value; Relayout(); }
        }

        public Vector2 sizeDelta
        {
            get { DriveRootCanvas(); return _sizeDelta; }
            set { Sync(); _sizeDelta = value; Relayout(); }
        }

        public Vector2 anchoredPosition
        {
            get { Sync(); return _anchoredPosition; }
            set { Sync(); _anchoredPosition = value; Sync(); }
        }

        // offsetMin is the lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get
            {
                Sync();
                return new Vector2(_anchoredPosition.x - _pivot.x * _sizeDelta.x, _anchoredPosition.y - _pivot.y * _sizeDelta.y);
            }
            set
            {
                Vector2 max = offsetMax;
                _sizeDelta = new Vector2(max.x - value.x, max.y - value.y);
                _anchoredPosition = new Vector2(value.x + _pivot.x * _sizeDelta.x, value.y + _pivot.y * _sizeDelta.y);
                Relayout();
            }
        }

        // offsetMax is the upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get
            {
                Sync();
                return new Vector2(_anchoredPosition.x + (1f - _pivot.x) * _sizeDelta.x, _anchoredPosition.y + (1f - _pivot.y) * _sizeDelta.y);
            }
            set
            {
                Vector2 min = offsetMin;
                _sizeDelta = new Vector2(value.x - min.x, value.y - min.y);
                _anchoredPosition = new Vector2(min.x + _pivot.x * _sizeDelta.x, min.y + _pivot.y * _sizeDelta.y);
                Relayout();
            }
        }

        // The rect in this transform's local space: its size comes from the parent rect and the
        // anchors plus sizeDelta, and the pivot sits at the origin.
        public Rect rect
        {
            get
            {
                DriveRootCanvas();
                Rect parentRect = ParentRect();
                float w = (_anchorMax.x - _anchorMin.x) * parentRect.width + _sizeDelta.x;
                float h = (_anchorMax.y - _anchorMin.y) * parentRect.height + _sizeDelta.y;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        // Corners in world space, clockwise from the bottom left.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                return;
            }
            Sync();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        // A rect whose parent is not a rect (or that has none) sits in the screen rect.
        private Rect ParentRect()
        {
            RectTransform p = parent as RectTransform;
            if (!ReferenceEquals(p, null))
            {
                return p.rect;
            }
            return new Rect(0f, 0f, Screen.width, Screen.height);
        }

        // A root screen-space-overlay canvas fills the screen, centred on it (scale 1).
        private void DriveRootCanvas()
        {
            if (!ReferenceEquals(parent, null))
            {
                return;
            }
            Canvas canvas = GetComponent<Canvas>();
            if (ReferenceEquals(canvas, null) || canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                return;
            }
            _anchorMin = new Vector2(0f, 0f);
            _anchorMax = new Vector2(0f, 0f);
            _pivot = new Vector2(0.5f, 0.5f);
            _sizeDelta = new Vector2(Screen.width, Screen.height);
            _anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }

        // localPosition (x, y) = the anchor reference point in the parent rect + anchoredPosition.
        // When localPosition was changed from outside since the last write, anchoredPosition follows it.
        private void Sync()
        {
            RectTransform p = parent as RectTransform;
            if (!ReferenceEquals(p, null))
            {
                p.Sync();
            }
            SyncSelf();
        }

        private void SyncSelf()
        {
            DriveRootCanvas();
            Rect pr = ParentRect();
            float refX = pr.x + pr.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x);
            float refY = pr.y + pr.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y);
            Vector3 lp = localPosition;
            if (_written && (Mathf.Abs(lp.x - _lastX) > 1e-3f || Mathf.Abs(lp.y - _lastY) > 1e-3f))
            {
                _anchoredPosition = new Vector2(lp.x - refX, lp.y - refY);
                _lastX = lp.x;
                _lastY = lp.y;
                return;
            }
            float x = refX + _anchoredPosition.x;
            float y = refY + _anchoredPosition.y;
            if (!_written || lp.x != x || lp.y != y)
            {
                localPosition = new Vector3(x, y, lp.z);
                lp = localPosition;
            }
            _lastX = lp.x;
            _lastY = lp.y;
            _written = true;
        }

        // After this rect changed shape, it and every rect below it are placed again.
        private void Relayout()
        {
            Sync();
            RelayoutChildren(this);
        }

        private static void RelayoutChildren(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                RectTransform rt = child as RectTransform;
                if (!ReferenceEquals(rt, null))
                {
                    rt.SyncSelf();
                }
                RelayoutChildren(child);
            }
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space-overlay rects (cam null) are in screen pixels: world x/y = screen x/y.
        // With a camera, the rect's axes are projected to the screen and the point is solved on
        // them, which is exact for rects facing the camera (screen-space-camera canvases).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = new Vector2(0f, 0f);
            if (ReferenceEquals(rect, null))
            {
                return false;
            }
            // Reading anchoredPosition places the rect and its parents before world points are taken.
            Vector2 placed = rect.anchoredPosition;
            Vector3 o = rect.TransformPoint(new Vector3(0f, 0f, 0f));
            Vector3 ex = rect.TransformPoint(new Vector3(1f, 0f, 0f));
            Vector3 ey = rect.TransformPoint(new Vector3(0f, 1f, 0f));
            if (!ReferenceEquals(cam, null))
            {
                o = cam.WorldToScreenPoint(o);
                ex = cam.WorldToScreenPoint(ex);
                ey = cam.WorldToScreenPoint(ey);
                if (o.z <= 0f)
                {
                    return false;
                }
            }
            // screenPoint = o + a * (ex - o) + b * (ey - o); (a, b) is the local point.
            float ux = ex.x - o.x, uy = ex.y - o.y;
            float vx = ey.x - o.x, vy = ey.y - o.y;
            float det = ux * vy - uy * vx;
            if (Mathf.Abs(det) < 1e-12f)
            {
                return false;
            }
            float px = screenPoint.x - o.x, py = screenPoint.y - o.y;
            localPoint = new Vector2((px * vy - py * vx) / det, (ux * py - uy * px) / det);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local))
            {
                return false;
            }
            Rect r = rect.rect;
            return local.x >= r.x && local.x < r.x + r.width && local.y >= r.y && local.y < r.y + r.height;
        }
    }
}
