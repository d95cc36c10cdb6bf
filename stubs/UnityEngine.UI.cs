/*
 * Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro); not a rebuild. Graphics keep
 * their settings and build their mesh each frame into a VertexHelper, but nothing is drawn. The
 * input field keeps its text, focus and interactable state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
    }

    public sealed class VertexHelper
    {
        public readonly List<(Vector3 position, Color32 color)> Vertices = new List<(Vector3, Color32)>();
        public readonly List<int> Indices = new List<int>();

        public void Clear()
        {
            Vertices.Clear();
            Indices.Clear();
        }

        /// <summary>
        /// The uv is dropped; Unity's VertexHelper keeps it with the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv) => Vertices.Add((position, color));

        public void AddTriangle(int a, int b, int c)
        {
            if (a < 0 || b < 0 || c < 0 || a >= Vertices.Count || b >= Vertices.Count || c >= Vertices.Count)
                throw new System.ArgumentOutOfRangeException(nameof(a), "Triangle index outside the vertex list.");
            Indices.AddRange(new[] { a, b, c });
        }
    }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>The mesh built by the last canvas update.</summary>
        public VertexHelper Mesh { get; } = new VertexHelper();

        public Rect GetPixelAdjustedRect() => (transform as RectTransform)?.rect ?? default;
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        internal void Rebuild() => OnPopulateMesh(Mesh);
    }

    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Midline = 4112 }

    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }
        /// <summary>
        /// Focus is set at once here; Unity's ActivateInputField only flags the field, and
        /// isFocused turns true on its next update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
    }
}

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }
}
