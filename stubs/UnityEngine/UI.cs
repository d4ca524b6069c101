// Stand-in for the Unity engine's UI: canvases, rect transforms, images and layout (values only, nothing is drawn).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        WorldSpace = 2
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4
    }

    public static class Screen
    {
        /// <summary>The stand-in's screen: 1920 by 1080 pixels.</summary>
        public static int width => 1920;

        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        public static bool visible { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        /// <summary>Canvas units to screen pixels, as the canvas scaler on the same object sets it.</summary>
        internal float ScaleFactor()
        {
            var scaler = GetComponent<CanvasScaler>();
            if (scaler == null || !scaler.enabled || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1f;
            Vector2 reference = scaler.referenceResolution;
            // Matches width, height or a blend of the two in log space, as the scaler's documentation describes.
            float logWidth = (float)System.Math.Log(Screen.width / reference.x, 2);
            float logHeight = (float)System.Math.Log(Screen.height / reference.y, 2);
            return (float)System.Math.Pow(2, logWidth + (logHeight - logWidth) * scaler.matchWidthOrHeight);
        }
    }

    /// <summary>A UI object's place: anchors in its parent's rectangle, a pivot, a position from the
    /// anchors and a size beyond them, as in Unity.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The lower-left corner's offset from the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Mul(change, Vector2.one - pivot);
            }
        }

        /// <summary>The upper-right corner's offset from the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Mul(change, pivot);
            }
        }

        internal static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        /// <summary>Where this rectangle is on the screen, in pixels from the bottom-left, and the
        /// canvas scale it is under. A screen-space canvas covers the screen; a parent's layout group
        /// places its children first. Rotation and scale of UI objects are not taken into account.</summary>
        internal void ScreenRect(out Vector2 min, out Vector2 size, out float scale)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.WorldSpace)
            {
                min = Vector2.zero;
                size = new Vector2(Screen.width, Screen.height);
                scale = canvas.ScaleFactor();
                return;
            }

            Vector2 parentMin, parentSize;
            if (parent is RectTransform parentRect)
            {
                parentRect.ScreenRect(out parentMin, out parentSize, out scale);
                parentRect.GetComponent<VerticalLayoutGroup>()?.Arrange(parentSize / scale);
            }
            else
            {
                parentMin = Vector2.zero;
                parentSize = new Vector2(Screen.width, Screen.height);
                scale = 1f;
            }

            Vector2 span = anchorMax - anchorMin;
            Vector2 units = Mul(parentSize / scale, span) + sizeDelta;
            Vector2 anchorPoint = parentMin + Mul(parentSize, anchorMin + Mul(span, pivot));
            Vector2 pivotPoint = anchorPoint + anchoredPosition * scale;
            size = units * scale;
            min = pivotPoint - Mul(size, pivot);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Is the screen point inside the rectangle as it lies on the screen?</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            rect.ScreenRect(out Vector2 min, out Vector2 size, out _);
            return screenPoint.x >= min.x && screenPoint.y >= min.y && screenPoint.x < min.x + size.x && screenPoint.y < min.y + size.y;
        }
    }

    // ---- IMGUI ----

    public class GUIStyleState
    {
        public Color textColor = Color.black;

        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>A copy of another style.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public bool wordWrap { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        private static GUISkin current;

        public static GUISkin skin => current ??= ScriptableObject.CreateInstance<GUISkin>();
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }

    /// <summary>Something drawn on a canvas: a colour, and whether it catches clicks.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class LayoutElement : MonoBehaviour
    {
        /// <summary>-1 when not set.</summary>
        public float minHeight { get; set; } = -1f;
    }

    /// <summary>Stacks its active children top to bottom, placing and sizing them as the layout group's
    /// documentation describes (no padding here).</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class VerticalLayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        public float spacing { get; set; }

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        /// <summary>Places the children inside a rectangle of the given size (canvas units).</summary>
        internal void Arrange(Vector2 inner)
        {
            if (!enabled) return;
            var items = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                if (t is RectTransform rt && t.gameObject.activeSelf) items.Add(rt);
            }
            if (items.Count == 0) return;

            var heights = new float[items.Count];
            float total = spacing * (items.Count - 1);
            for (int i = 0; i < items.Count; i++)
            {
                float min = Mathf.Max(0f, items[i].GetComponent<LayoutElement>()?.minHeight ?? 0f);
                heights[i] = childControlHeight ? min : items[i].sizeDelta.y;
                total += heights[i];
            }
            float spare = inner.y - total;
            if (spare > 0f && childForceExpandHeight)
            {
                for (int i = 0; i < heights.Length; i++) heights[i] += spare / heights.Length;
                spare = 0f;
            }

            int column = (int)childAlignment % 3, row = (int)childAlignment / 3;
            float y = Mathf.Max(0f, spare) * row * 0.5f;
            for (int i = 0; i < items.Count; i++)
            {
                RectTransform rt = items[i];
                float width = childControlWidth && childForceExpandWidth ? inner.x : rt.sizeDelta.x;
                float x = (inner.x - width) * column * 0.5f;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(width, heights[i]);
                rt.anchoredPosition = new Vector2(x + width * rt.pivot.x, -(y + heights[i] * (1f - rt.pivot.y)));
                y += heights[i] + spacing;
            }
        }
    }
}
