// Stand-in for the Unity engine's UI module (UnityEngine.UI), which no package registry serves. Graphics
// keep what is set on them and build their meshes when the engine stand-in's frame rebuilds them;
// nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        private Color tint = Color.white;
        internal bool dirty = true;
        public bool raycastTarget = true;
        /// <summary>The stand-in's own: vertices of the last rebuild, -1 before the first, for the host to print.</summary>
        public int vertexCount { get; private set; } = -1;
        /// <summary>
        /// Every assignment marks the vertices dirty in this stub, even an unchanged colour;
        /// Unity's Graphic only does so when the value differs.
        /// </summary>
        public Color color { get => tint; set { tint = value; SetVerticesDirty(); } }
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>
        /// Gives null here, where Unity's Graphic falls back to its white texture.
        /// </summary>
        public virtual Texture mainTexture => null;
        public virtual void SetMaterialDirty() { }
        /// <summary>
        /// Only raises the flag here; Unity's Graphic also registers itself with the canvas for a
        /// rebuild and fires its dirty callbacks.
        /// </summary>
        public virtual void SetVerticesDirty() => dirty = true;

        /// <summary>One quad over the rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var area = rectTransform.rect;
            vh.AddVert(new Vector3(area.xMin, area.yMin), color, Vector2.zero);
            vh.AddVert(new Vector3(area.xMin, area.yMax), color, Vector2.up);
            vh.AddVert(new Vector3(area.xMax, area.yMax), color, Vector2.one);
            vh.AddVert(new Vector3(area.xMax, area.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void Rebuild()
        {
            var mesh = new VertexHelper();
            OnPopulateMesh(mesh);
            vertexCount = mesh.currentVertCount;
            dirty = false;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public sealed class VertexHelper
    {
        private readonly List<Vector3> positions = new();
        public int currentVertCount => positions.Count;
        /// <summary>
        /// Keeps the position only; colour and uv0 are dropped, unlike Unity's VertexHelper, which
        /// stores both.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => positions.Add(position);
        /// <summary>
        /// Records no indices in this stub, unlike Unity, which adds them to its index list.
        /// </summary>
        public void AddTriangle(int idx0, int idx1, int idx2) { }
        public void Clear() => positions.Clear();
    }

    /// <summary>
    /// Adds no mesh of its own here, so a text rebuild yields Graphic's four corner vertices, where
    /// Unity's Text builds its mesh from the laid-out glyphs.
    /// </summary>
    public class Text : MaskableGraphic
    {
        private string value = "";
        public Font font;
        public int fontSize = 14, resizeTextMinSize, resizeTextMaxSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true, resizeTextForBestFit;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public string text { get => value; set { this.value = value; SetVerticesDirty(); } }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    /// <summary>
    /// Only holds its two fields in this stub and alters no mesh, whereas Unity's Shadow is a mesh
    /// effect that adds an offset copy of the vertices.
    /// </summary>
    public class Shadow : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class Outline : Shadow { }
}
