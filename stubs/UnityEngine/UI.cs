// Stand-in for UnityEngine.UI and UnityEngine.Events: graphics, buttons and toggles, events, layout groups and their helpers.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToList()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in calls.ToList()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor, selectedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// All three colours start white here, while Unity's default ColorBlock makes highlighted,
        /// pressed and selected slightly grey.
        /// </summary>
        public ColorBlock colors { get; set; } = new ColorBlock { highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white };
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn
        {
            get => on;
            set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    /// <summary>
    /// These four do nothing in this stub: no scrolling, clipping, masking or raycasting.
    /// </summary>
    public class ScrollRect : MonoBehaviour { }
    public class Mask : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }
    public class GraphicRaycaster : MonoBehaviour { }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; } = Color.black;
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        internal virtual void Arrange() { }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    /// <summary>
    /// With no Arrange of its own, a rebuild leaves its children where they are, unlike Unity,
    /// which stacks them.
    /// </summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        // Children side by side from the left, each at its preferred width.
        internal override void Arrange()
        {
            // Unlike Unity's group, this ignores childAlignment, top, bottom and right padding,
            // childControlHeight and both force-expand flags, and centres each child vertically.
            float x = padding.left;
            foreach (var child in LayoutUtility.Children((RectTransform)transform))
            {
                float width = LayoutUtility.GetPreferredWidth(child);
                child.anchorMin = child.anchorMax = new Vector2(0, 0.5f);
                if (childControlWidth) child.sizeDelta = new Vector2(width, child.sizeDelta.y);
                child.anchoredPosition = new Vector2(x + child.pivot.x * child.sizeDelta.x, 0);
                x += child.sizeDelta.x + spacing;
            }
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }

        // Rows of cells from the top left, as many columns as the width holds.
        internal override void Arrange()
        {
            // Unlike Unity's grid, start corner, axis, constraint and childAlignment are ignored.
            var room = ((RectTransform)transform).rect.width - padding.horizontal;
            int columns = Mathf.Max(1, Mathf.FloorToInt((room + spacing.x) / (cellSize.x + spacing.x)));
            int i = 0;
            foreach (var child in LayoutUtility.Children((RectTransform)transform))
            {
                child.anchorMin = child.anchorMax = new Vector2(0, 1);
                child.sizeDelta = cellSize;
                child.anchoredPosition = new Vector2(padding.left + i % columns * (cellSize.x + spacing.x) + child.pivot.x * cellSize.x,
                    -(padding.top + i / columns * (cellSize.y + spacing.y) + (1 - child.pivot.y) * cellSize.y));
                i++;
            }
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Only the root's own group is arranged, not nested groups as in Unity, and
        /// MarkLayoutForRebuild runs at once rather than at the next canvas update.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => layoutRoot.GetComponent<LayoutGroup>()?.Arrange();
        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);
    }

    public static class LayoutUtility
    {
        internal static IEnumerable<RectTransform> Children(RectTransform rect) =>
            rect.Cast<Transform>().OfType<RectTransform>().Where(c => c.gameObject.activeSelf);

        // A LayoutElement's width, else a horizontal group's children summed with spacing and padding.
        public static float GetPreferredWidth(RectTransform rect)
        {
            var element = rect.GetComponent<LayoutElement>();
            if (element != null && element.preferredWidth >= 0) return element.preferredWidth;
            if (rect.GetComponent<HorizontalLayoutGroup>() is HorizontalLayoutGroup row)
            {
                var widths = Children(rect).Select(GetPreferredWidth).ToList();
                return row.padding.horizontal + widths.Sum() + row.spacing * Mathf.Max(0, widths.Count - 1);
            }
            // Anything else counts as 0 wide here, whereas Unity asks every layout element, such
            // as text and images.
            return 0;
        }
    }
}
