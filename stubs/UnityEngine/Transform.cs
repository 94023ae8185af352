// Stand-in for UnityEngine's Transform, RectTransform and RectTransformUtility: hierarchy, paths, TRS math, UI rects.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform up;

        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => up;
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, up)) return;
            var at = position; var turned = rotation;
            // With worldPositionStays only world position and rotation are kept here, while Unity
            // also adjusts the local scale to keep the world scale.
            GameObject.Changing(this, () => { up?.children.Remove(this); up = p; p?.children.Add(this); });
            if (worldPositionStays) { position = at; rotation = turned; }
        }

        public int childCount => children.Count;
        public int GetSiblingIndex() => up == null ? 0 : up.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (up == null) return;
            up.children.Remove(this);
            up.children.Insert(Mathf.Clamp(index, 0, up.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.up) if (t == parent) return true;
            return false;
        }

        // A path of child names separated by '/'.
        public Transform Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
                if ((at = at.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }

        // Walks a copy, so children may be destroyed or moved on the way.
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix => (up != null ? up.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => localToWorldMatrix.GetColumn(3);
            set => localPosition = up == null ? value : up.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => up == null ? localRotation : up.rotation * localRotation;
            set => localRotation = up == null ? value : Quaternion.Inverse(up.rotation) * value;
        }
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position, Vector3.up);

        internal virtual void CopyTo(Transform other)
        {
            other.localRotation = localRotation;
            other.localScale = localScale;
            other.localPosition = localPosition;
        }
    }

    public sealed class RectTransform : Transform
    {
        private float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }

        private Rect Room => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        // The pivot's place in the parent: the anchors' reference point plus anchoredPosition.
        private Vector2 Reference => Room.position + Vector2.Scale(anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot), Room.size);
        public override Vector3 localPosition
        {
            get { var at = Reference + anchoredPosition; return new Vector3(at.x, at.y, z); }
            set { anchoredPosition = (Vector2)value - Reference; z = value.z; }
        }

        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(Room.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var move = value - offsetMin;
                sizeDelta -= move;
                anchoredPosition += Vector2.Scale(move, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var move = value - offsetMax;
                sizeDelta += move;
                anchoredPosition += Vector2.Scale(move, pivot);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal override void CopyTo(Transform other)
        {
            var o = (RectTransform)other;
            o.anchorMin = anchorMin; o.anchorMax = anchorMax; o.pivot = pivot;
            o.sizeDelta = sizeDelta; o.anchoredPosition = anchoredPosition; o.z = z;
            o.localRotation = localRotation; o.localScale = localScale;
        }
    }

    public static class RectTransformUtility
    {
        // Screen space is world space for an overlay canvas, so the camera is not needed.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            // Always true here, while Unity returns false when the point cannot reach the
            // rectangle's plane.
            return true;
        }
    }
}
