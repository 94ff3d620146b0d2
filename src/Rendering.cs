/*
 * Loads embedded PNG textures and tab-separated glyph tables into frame skins and bitmap fonts,
 * then draws them as Unity UI meshes. SkinAssets builds every skin and font once, in its
 * constructor. A failing asset is logged and left null, and Frame and Font hand the results out by
 * name. Dispose destroys every texture and sprite those loads created. FrameGraphic turns a
 * FrameSkin and edge widths from FrameSkin.Edges into a nine-slice mesh, optionally picking cells
 * from a crystal atlas. StyledName fits a caption from a NameFont's glyphs into its rect, with a
 * shadow pass. Both emit geometry through SkinGraphic.Quad.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace NearbyHealth
{
    /// <summary>
    /// Holds every Unity object it creates in texturesAndSprites, so after Dispose the skins and
    /// fonts it handed out refer to destroyed textures.
    /// </summary>
    internal sealed class SkinAssets : IDisposable
    {
        /// <summary>
        /// The warning-light and crystal-decay textures load before the frames that take them. If
        /// either fails, TryLoad gives null and the frame is still built with that texture null.
        /// Each Rect is the opening in image pixels measured from the top, followed by the image
        /// width and height and the healthy tint.
        /// </summary>
        public SkinAssets(ManualLogSource logger)
        {
            cyberpunk = TryLoad(logger, "Cyberpunk", () =>
                LoadFrame("Cyberpunk", new Rect(280, 152, 988, 92), 1536, 408, new Color(0.24f, 1f, 0.78f)));
            medieval = TryLoad(logger, "Mittelalter", () =>
                LoadFrame("Mittelalter", new Rect(299, 163, 938, 93), 1536, 416, new Color(0.56f, 1f, 0.28f)));
            aquarium = TryLoad(logger, "Aquarium", () =>
                LoadFrame("Aquarium", new Rect(280, 152, 988, 92), 1536, 408, new Color(0.18f, 1f, 0.64f)));
            galaxy = TryLoad(logger, "Galaxy", () =>
                LoadFrame("Galaxy", new Rect(184, 176, 988, 92), 1348, 408, new Color(0.2f, 1f, 0.78f)));
            var warningLights = TryLoad(logger, "Schrottplatz-Warnlampen", () => LoadTexture("SchrottplatzLights"));
            scrapyard = TryLoad(logger, "Schrottplatz", () => LoadFrame("Schrottplatz", new Rect(274, 158, 988, 92),
                1536, 408, new Color(0.34f, 0.94f, 0.52f), warningLights));
            var crystalDecay = TryLoad(logger, "Kristallverfall", () => LoadTexture("KristallmineDecay"));
            crystalMine = TryLoad(logger, "Kristallmine", () => LoadFrame("Kristallmine", new Rect(274, 158, 988, 92),
                1536, 408, new Color(0.44f, 0.92f, 0.56f), crystalDecay, true));

            xirod = TryLoad(logger, "Xirod", () => LoadFont("Xirod"));
            steinmetz = TryLoad(logger, "Steinmetz", () => LoadFont("Steinmetz"));
            glassLetters = TryLoad(logger, "Glasbuchstaben", () => LoadFont("Glasbuchstaben"));
            astronBoy = TryLoad(logger, "Astron Boy", () => LoadFont("AstronBoy"));
            stencil = TryLoad(logger, "Schablone", () => LoadFont("Schablone"));
            crystalCut = TryLoad(logger, "Kristallschliff", () => LoadFont("Kristallschliff"));
        }

        /// <summary>
        /// Unknown names and skins whose load failed both return null.
        /// </summary>
        public FrameSkin Frame(string name)
        {
            return name == "Cyberpunk" ? cyberpunk : name == "Mittelalter" ? medieval :
                name == "Aquarium" ? aquarium : name == "Galaxy" ? galaxy : name == "Schrottplatz" ? scrapyard :
                name == "Kristallmine" ? crystalMine : null;
        }

        /// <summary>
        /// Lookup names can differ from resource names: "Astron Boy" is loaded from the AstronBoy
        /// resources.
        /// </summary>
        public NameFont Font(string name)
        {
            return name == "Xirod" ? xirod : name == "Steinmetz" ? steinmetz :
                name == "Glasbuchstaben" ? glassLetters : name == "Astron Boy" ? astronBoy :
                name == "Schablone" ? stencil : name == "Kristallschliff" ? crystalCut : null;
        }

        /// <summary>
        /// Any exception from load, such as a missing resource, a bad image or a malformed table,
        /// becomes a warning and a null result, so one bad asset does not stop the others. Textures
        /// created before the failure stay registered and are freed by Dispose.
        /// </summary>
        private static T TryLoad<T>(ManualLogSource logger, string name, Func<T> load) where T : class
        {
            try { return load(); }
            catch (Exception exception)
            {
                logger.LogWarning("Nearby Health asset " + name + " unavailable: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Converts the opening to a bottom-origin rect. For Cyberpunk, y becomes 408 - (152 + 92)
        /// = 164, so the opening spans y 164 to 256. The fill sprite has a 4-pixel border on every
        /// side, a centre pivot and 100 pixels per unit.
        /// </summary>
        private FrameSkin LoadFrame(string name, Rect openingFromTop, int width, int height, Color healthy,
            Texture2D warningLights = null, bool hasCrystalDecay = false)
        {
            var frame = LoadTexture(name);
            var fillTexture = LoadTexture(name + "Fill");
            var fill = Sprite.Create(fillTexture, new Rect(0, 0, fillTexture.width, fillTexture.height),
                Vector2.one * .5f, 100f, 0, SpriteMeshType.FullRect, new Vector4(4, 4, 4, 4));
            fill.name = "NearbyHealth." + name + "Fill";
            texturesAndSprites.Add(fill);
            var opening = new Rect(openingFromTop.x, height - openingFromTop.yMax,
                openingFromTop.width, openingFromTop.height);
            return new FrameSkin(frame, fill, healthy, opening, width, height, warningLights, hasCrystalDecay);
        }

        /// <summary>
        /// The first line of the table is the em size. Every later line needs at least eight
        /// tab-separated columns: decimal character code, source x, y, width and height in
        /// top-origin sheet pixels, advance, x offset, and the top edge of the glyph. A blank or
        /// short line, or a duplicate code, throws, and TryLoad then discards the whole font.
        /// </summary>
        private NameFont LoadFont(string name)
        {
            var sheet = LoadTexture(name);
            var glyphs = new Dictionary<char, NameGlyph>();
            using (var reader = new StreamReader(Open(name + ".tsv")))
            {
                var em = ReadFloat(reader.ReadLine());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var columns = line.Split('\t');
                    float sourceX = ReadFloat(columns[1]), sourceY = ReadFloat(columns[2]);
                    float sourceWidth = ReadFloat(columns[3]), sourceHeight = ReadFloat(columns[4]);
                    // Flips source y to bottom-origin UVs. On a 512-pixel-high sheet, a glyph at y
                    // 10 with height 40 gets v = 462 / 512.
                    var uv = new Rect(sourceX / sheet.width,
                        (sheet.height - sourceY - sourceHeight) / sheet.height,
                        sourceWidth / sheet.width, sourceHeight / sheet.height);
                    glyphs.Add((char)int.Parse(columns[0], CultureInfo.InvariantCulture), new NameGlyph(
                        new Rect(ReadFloat(columns[6]), ReadFloat(columns[7]) - sourceHeight,
                            sourceWidth, sourceHeight), uv, ReadFloat(columns[5])));
                }
                return new NameFont(sheet, em, glyphs);
            }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point parsing the same on every system locale.
        /// </summary>
        private static float ReadFloat(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a missing manifest resource into an exception so that TryLoad reports it instead
        /// of returning a half-built asset.
        /// </summary>
        private static Stream Open(string filename)
        {
            var stream = typeof(SkinAssets).Assembly.GetManifestResourceStream("NearbyHealth.Assets." + filename);
            if (stream == null) throw new FileNotFoundException(filename);
            return stream;
        }

        /// <summary>
        /// Reads the whole stream because LoadImage takes a byte array. The 2×2 size is replaced by
        /// the decoded image size.
        /// </summary>
        private Texture2D LoadTexture(string name)
        {
            byte[] bytes;
            using (var stream = Open(name + ".png"))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                bytes = copy.ToArray();
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Registered before decoding so that the texture is destroyed on Dispose even when
            // LoadImage fails.
            texturesAndSprites.Add(texture);
            if (!texture.LoadImage(bytes, true)) throw new InvalidDataException(name + ".png");
            texture.name = "NearbyHealth." + name;
            // Clamp stops samples near UV 0 or 1 from wrapping to the opposite edge of the image.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }

        /// <summary>
        /// Destroys objects in reverse creation order and empties the list, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            for (int index = texturesAndSprites.Count - 1; index >= 0; index--)
                UnityEngine.Object.Destroy(texturesAndSprites[index]);
            texturesAndSprites.Clear();
        }

        private readonly FrameSkin cyberpunk;
        private readonly FrameSkin medieval;
        private readonly FrameSkin aquarium;
        private readonly FrameSkin galaxy;
        private readonly FrameSkin scrapyard;
        private readonly FrameSkin crystalMine;
        private readonly NameFont xirod;
        private readonly NameFont steinmetz;
        private readonly NameFont glassLetters;
        private readonly NameFont astronBoy;
        private readonly NameFont stencil;
        private readonly NameFont crystalCut;
        private readonly List<UnityEngine.Object> texturesAndSprites = new List<UnityEngine.Object>();
    }

    /// <summary>
    /// Holds a frame image's opening as UV fractions and as pixel margins that FrameGraphic scales
    /// into edge widths.
    /// </summary>
    internal sealed class FrameSkin
    {
        public FrameSkin(Texture2D texture, Sprite fill, Color color, Rect opening, int width, int height,
            Texture2D warningLights, bool hasCrystalDecay)
        {
            Texture = texture;
            WarningLights = warningLights;
            HasCrystalDecay = hasCrystalDecay;
            Fill = fill;
            HealthyColor = color;
            // For Cyberpunk, the opening x 280..1268 and y 164..256 gives OpeningUV of about
            // (0.182, 0.402, 0.643, 0.225).
            OpeningUV = new Rect(opening.x / width, opening.y / height,
                opening.width / width, opening.height / height);
            // Margins are ordered left, right, bottom, top, which for Cyberpunk is (280, 268, 164,
            // 152). FrameGraphic reads them in this same order.
            margins = new Vector4(opening.xMin, width - opening.xMax, opening.yMin, height - opening.yMax);
            apertureHeight = opening.height;
        }

        /// <summary>
        /// Scales the margins by the ratio of track height to opening height, clamped to 0.07–0.13
        /// and then multiplied by 1.55 for crystal-decay skins. With a track height of 10 and an
        /// opening height of 92, the ratio is 0.109, giving Cyberpunk edges of about (30.4, 29.1,
        /// 17.8, 16.5).
        /// </summary>
        public Vector4 Edges(float trackHeight)
        {
            float scale = Mathf.Clamp(trackHeight / apertureHeight, .07f, .13f);
            if (HasCrystalDecay) scale *= 1.55f;
            return margins * scale;
        }

        public readonly Texture2D Texture;
        public readonly Texture2D WarningLights;
        public readonly bool HasCrystalDecay;
        public readonly Sprite Fill;
        public readonly Color HealthyColor;
        public readonly Rect OpeningUV;
        public const int ShardFrames = 24;
        public const int CrackStepsPerBand = 8;
        /// <summary>
        /// The crystal atlas is a 4 × 11 grid of 44 cells, indexed by DrawFrame.
        /// </summary>
        public const int CrystalAtlasColumns = 4;
        public const int CrystalAtlasRows = 11;
        private readonly Vector4 margins;
        private readonly float apertureHeight;
    }

    internal sealed class NameFont
    {
        public NameFont(Texture2D texture, float em, Dictionary<char, NameGlyph> glyphs)
        {
            Texture = texture;
            Em = em;
            Glyphs = glyphs;
        }

        public readonly Texture2D Texture;
        public readonly float Em;
        public readonly Dictionary<char, NameGlyph> Glyphs;
    }

    /// <summary>
    /// Bounds are in font units relative to the pen position, UV is a fraction of the sheet, and
    /// Advance is how far the pen moves after the glyph.
    /// </summary>
    internal struct NameGlyph
    {
        public NameGlyph(Rect bounds, Rect uv, float advance) { Bounds = bounds; UV = uv; Advance = advance; }
        public readonly Rect Bounds;
        public readonly Rect UV;
        public readonly float Advance;
    }

    internal abstract class SkinGraphic : MaskableGraphic
    {
        /// <summary>
        /// Adds vertices bottom-left, top-left, top-right, bottom-right and two triangles. The
        /// indices are offset by the current vertex count, so successive quads append to one mesh.
        /// </summary>
        protected static void Quad(VertexHelper mesh, Rect bounds, Rect uv, Color32 tint)
        {
            int start = mesh.currentVertCount;
            mesh.AddVert(new Vector3(bounds.xMin, bounds.yMin), tint, new Vector2(uv.xMin, uv.yMin));
            mesh.AddVert(new Vector3(bounds.xMin, bounds.yMax), tint, new Vector2(uv.xMin, uv.yMax));
            mesh.AddVert(new Vector3(bounds.xMax, bounds.yMax), tint, new Vector2(uv.xMax, uv.yMax));
            mesh.AddVert(new Vector3(bounds.xMax, bounds.yMin), tint, new Vector2(uv.xMax, uv.yMin));
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start + 2, start + 3, start);
        }
    }

    internal sealed class FrameGraphic : SkinGraphic
    {
        /// <summary>
        /// Reused split buffers, so a mesh rebuild allocates no arrays.
        /// </summary>
        private readonly float[] xs = new float[4];
        private readonly float[] ys = new float[4];
        private readonly float[] us = new float[4];
        private readonly float[] vs = new float[4];

        private FrameSkin skin;
        private Texture2D texture;
        private bool sideOverlay;
        private int crackFrame;
        private int shardFrame;
        private byte shardOpacity;
        private Vector4 edges;

        /// <summary>
        /// Falls back to the base texture while no frame texture is set.
        /// </summary>
        public override Texture mainTexture
        {
            get { return texture ? texture : base.mainTexture; }
        }

        /// <summary>
        /// A live overlay texture replaces the skin texture and switches to side mode, where the
        /// middle column is skipped. The assignment uses Unity's object truth test, so a null or
        /// destroyed overlay means no side mode. A texture change resets the decay frames and
        /// rebuilds the material. Vertices are always rebuilt because the edges may differ.
        /// </summary>
        public void Apply(FrameSkin newSkin, Vector4 newEdges, Texture2D overlay = null)
        {
            skin = newSkin;
            sideOverlay = overlay;
            var nextTexture = sideOverlay ? overlay : skin == null ? null : skin.Texture;
            bool changed = texture != nextTexture;
            texture = nextTexture;
            edges = newEdges;
            enabled = skin != null;
            if (changed)
            {
                crackFrame = shardFrame = 0;
                shardOpacity = 0;
                if (sideOverlay) canvasRenderer.SetAlpha(1f);
                SetMaterialDirty();
            }
            SetVerticesDirty();
        }

        /// <summary>
        /// Skips the rebuild when nothing visible changes. With opacity 0 the shard frame is not
        /// drawn, so a change to it alone is ignored.
        /// </summary>
        public void ShowCrystalDecay(int cracks, int shards, byte opacity)
        {
            if (crackFrame == cracks && shardOpacity == opacity && (opacity == 0 || shardFrame == shards)) return;
            crackFrame = cracks;
            shardFrame = shards;
            shardOpacity = opacity;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (skin == null) return;
            var outer = rectTransform.rect;
            var inner = skin.OpeningUV;
            // Edges are read as left, right, bottom, top, matching the order of the margins from
            // FrameSkin.Edges.
            Split(xs, outer.xMin, outer.xMin + edges.x, outer.xMax - edges.y, outer.xMax);
            Split(ys, outer.yMin, outer.yMin + edges.z, outer.yMax - edges.w, outer.yMax);
            // The crystal path draws the crack cell, then the shard cell on top with alpha scaled
            // by opacity. For example, alpha 255 at opacity 128 becomes 128.
            if (sideOverlay && skin.HasCrystalDecay)
            {
                DrawFrame(mesh, inner, crackFrame, color);
                if (shardOpacity > 0)
                {
                    var tint = (Color32)color;
                    tint.a = (byte)(tint.a * shardOpacity / 255);
                    DrawFrame(mesh, inner, shardFrame, tint);
                }
                return;
            }
            DrawFrame(mesh, inner, -1, color);
        }

        /// <summary>
        /// Splits the UVs at the opening. Frame -1 uses the whole texture. An atlas frame is
        /// remapped into its cell, with rows counted from the top: frame 5 gives column 1 and row
        /// 10 - 1 = 9, so u becomes (1 + u) / 4 and v becomes (9 + v) / 11.
        /// </summary>
        private void DrawFrame(VertexHelper mesh, Rect inner, int atlasFrame, Color32 tint)
        {
            Split(us, 0f, inner.xMin, inner.xMax, 1f);
            Split(vs, 0f, inner.yMin, inner.yMax, 1f);
            if (atlasFrame >= 0)
            {
                int column = atlasFrame % FrameSkin.CrystalAtlasColumns;
                int row = FrameSkin.CrystalAtlasRows - 1 - atlasFrame / FrameSkin.CrystalAtlasColumns;
                for (int index = 0; index < us.Length; index++)
                {
                    us[index] = (column + us[index]) / FrameSkin.CrystalAtlasColumns;
                    vs[index] = (row + vs[index]) / FrameSkin.CrystalAtlasRows;
                }
            }
            // Draws up to nine cells. In side mode the middle column, x == 1, is left out, leaving
            // the left and right strips with their corners.
            for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++)
                if (!sideOverlay || x != 1)
                    Quad(mesh, Rect.MinMaxRect(xs[x], ys[y], xs[x + 1], ys[y + 1]),
                        Rect.MinMaxRect(us[x], vs[y], us[x + 1], vs[y + 1]), tint);
        }

        private static void Split(float[] axis, float first, float second, float third, float fourth)
        {
            axis[0] = first;
            axis[1] = second;
            axis[2] = third;
            axis[3] = fourth;
        }
    }

    /// <summary>
    /// Draws a single-line caption from a NameFont, centred in its rect and shrunk to fit a maximum
    /// width.
    /// </summary>
    internal sealed class StyledName : SkinGraphic
    {
        private NameFont font;
        private string caption;
        private float size;
        private float maxWidth;

        public override Texture mainTexture { get { return font == null ? base.mainTexture : font.Texture; } }

        /// <summary>
        /// Returns whether the name can be drawn, so the caller can fall back when it cannot.
        /// Unchanged input skips the rebuild. The material is rebuilt only when the font changes,
        /// because mainTexture depends on the font.
        /// </summary>
        public bool Apply(NameFont requestedFont, string name, float fontSize, float width)
        {
            if (font == requestedFont && caption == name && size == fontSize && maxWidth == width)
                return enabled;
            bool fontChanged = font != requestedFont;
            font = requestedFont;
            caption = name;
            size = fontSize;
            maxWidth = width;
            enabled = CanDrawName();
            if (fontChanged) SetMaterialDirty();
            SetVerticesDirty();
            return enabled;
        }

        /// <summary>
        /// False when there is no font, the caption is empty, or any character lacks a glyph.
        /// </summary>
        private bool CanDrawName()
        {
            if (font == null || string.IsNullOrEmpty(caption)) return false;
            foreach (char character in caption)
                if (!font.Glyphs.ContainsKey(character)) return false;
            return true;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (font == null || string.IsNullOrEmpty(caption)) return;
            // Measures the ink box over glyphs with non-zero size; empty glyphs such as spaces
            // only advance the pen. With no visible glyph the bounds stay infinite, so right <=
            // left and nothing is drawn.
            float advance = 0, left = float.PositiveInfinity, bottom = float.PositiveInfinity;
            float right = float.NegativeInfinity, top = float.NegativeInfinity;
            foreach (char character in caption)
            {
                // Indexing without a check relies on Apply having disabled the graphic when a
                // character has no glyph.
                var glyph = font.Glyphs[character];
                if (glyph.Bounds.width > 0 && glyph.Bounds.height > 0)
                {
                    left = Mathf.Min(left, advance + glyph.Bounds.xMin);
                    right = Mathf.Max(right, advance + glyph.Bounds.xMax);
                    bottom = Mathf.Min(bottom, glyph.Bounds.yMin);
                    top = Mathf.Max(top, glyph.Bounds.yMax);
                }
                advance += glyph.Advance;
            }
            if (right <= left) return;

            var area = rectTransform.rect;
            // Uses the smaller of the em-based scale and the width-fit scale. With size 20 and em
            // 100 the scale is 0.2, but with an ink width of 400 and a maxWidth of 60 it is 58 /
            // 400 = 0.145, so the name shrinks to fit.
            float scale = Mathf.Min(size / font.Em, (maxWidth - 2f) / (right - left));
            var origin = area.center - new Vector2((left + right) * .5f, (bottom + top) * .5f) * scale;
            // The near-black shadow, offset one unit right and down, is drawn first so that the
            // coloured letters cover it.
            DrawLetters(mesh, origin + new Vector2(1f, -1f), scale, new Color(0f, 0f, 0f, .95f));
            DrawLetters(mesh, origin, scale, color);
        }

        /// <summary>
        /// Walks the pen exactly as the measuring pass does, so the placed glyphs match the centred
        /// ink box. Glyph y uses bounds only, because every character sits on one line.
        /// </summary>
        private void DrawLetters(VertexHelper mesh, Vector2 origin, float scale, Color32 tint)
        {
            float advance = 0;
            foreach (char character in caption)
            {
                var glyph = font.Glyphs[character];
                var bounds = glyph.Bounds;
                if (bounds.width > 0 && bounds.height > 0)
                {
                    var area = new Rect(origin.x + (advance + bounds.x) * scale,
                        origin.y + bounds.y * scale, bounds.width * scale, bounds.height * scale);
                    Quad(mesh, area, glyph.UV, tint);
                }
                advance += glyph.Advance;
            }
        }
    }
}
