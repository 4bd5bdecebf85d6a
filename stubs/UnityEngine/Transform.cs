// Stands in for UnityEngine.Transform and RectTransform: the parent/child tree with 2D positions and sizes (no rotation or scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public virtual Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // This stub takes the world position as the sum of the local positions up the parent
            // chain, whereas Unity also applies the parents' rotation and scale.
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Transform parent { get { return parentTransform; } set { SetParent(value); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            EngineLoop.Activated(gameObject);
        }

        /// <summary>
        /// A root transform reports index 0 here, and SetSiblingIndex ignores it, while Unity
        /// orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }

    // Anchors default to the parent's centre (rect size = sizeDelta); anchoredPosition is the pivot's offset from the anchors.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        float z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        Vector2 ParentSize { get { return parent is RectTransform p ? p.rect.size : Vector2.zero; } }

        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(ParentSize, anchorMax - anchorMin);
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        // Where the anchors put the pivot, relative to the parent's pivot.
        Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            return Vector2.Scale(p.rect.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot) - p.pivot);
        }

        public override Vector3 localPosition
        {
            get { var r = AnchorReference(); return new Vector3(r.x + anchoredPosition.x, r.y + anchoredPosition.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorReference(); z = value.z; }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { SetCorners(value, offsetMax); }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, new Vector2(1 - pivot.x, 1 - pivot.y)); }
            set { SetCorners(offsetMin, value); }
        }

        void SetCorners(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var stretch = Vector2.Scale(ParentSize, anchorMax - anchorMin);
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size - stretch.x, sizeDelta.y) : new Vector2(sizeDelta.x, size - stretch.y);
        }

        internal void CopyFrom(RectTransform other)
        {
            anchorMin = other.anchorMin;
            anchorMax = other.anchorMax;
            anchoredPosition = other.anchoredPosition;
            sizeDelta = other.sizeDelta;
            pivot = other.pivot;
            z = other.z;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored, and the point is compared with the rect offset by the
        /// world position, whereas Unity projects the screen point through the camera onto the
        /// rectangle's plane.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var r = rect.rect;
            Vector2 p = rect.position;
            return screenPoint.x >= p.x + r.x && screenPoint.x <= p.x + r.x + r.width
                && screenPoint.y >= p.y + r.y && screenPoint.y <= p.y + r.y + r.height;
        }
    }
}
