/*
 * Reads a text BMFont description into a table of glyphs, then turns strings into screen-space
 * textured quads and draws them all in one call. The constructor parses the file line by line into
 * the character table and the font's size, line height and texture size. AddString uses that table
 * through Measure, Advance and NewGlyph to place each glyph, and AlignLine shifts each finished
 * line. AddString appends the glyphs to strings and the scaled line height to lineHeights, so the
 * two lists stay parallel, indexed by the order strings were added. The texture is loaded only in
 * OnCreateDevice, so Render has no texture to bind until that has been called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.DirectX.Direct3D;

namespace TheWormings
{
    /// <summary>
    /// Text drawn with a bitmap font: an AngelCode BMFont description (.fnt, text format) and its
    /// texture. Each string added is laid out in its box as glyph quads (FontBox) and every string is
    /// rendered through the device.
    /// </summary>
    public class BitmapFont
    {
        /// <summary>
        /// Chooses the shift AlignLine gives each finished line inside its box.
        /// </summary>
        public enum Align
        {
            Left,
            Center,
            Right
        }

        #region FIELDS
        /// <summary>
        /// Kept so the texture can be loaded once a device exists.
        /// </summary>
        private string textureFile;
        private Texture texture;

        /// <summary>
        /// Keyed by the char cast from each glyph's id. A character missing from this table is
        /// skipped when laid out and advances the pen by nothing.
        /// </summary>
        private Dictionary<char, BitmapCharacter> characters = new Dictionary<char, BitmapCharacter>();
        /// <summary>
        /// The description's size in font pixels; AddString divides the requested size by it to get
        /// the scale.
        /// </summary>
        private float fontSize;
        private float lineHeight;
        /// <summary>
        /// The texture size in pixels, the divisor that turns glyph pixel rectangles into 0..1
        /// texture coordinates.
        /// </summary>
        private float textureWidth;
        private float textureHeight;

        // The glyphs and line height of every string, in the order they were added
        private List<List<FontBox>> strings = new List<List<FontBox>>();
        /// <summary>
        /// The scaled line height of each string, at the same index as its glyphs in strings.
        /// </summary>
        private List<float> lineHeights = new List<float>();
        #endregion

        /// <summary>
        /// Reads the font description at once; the texture is loaded with the device.
        /// </summary>
        public BitmapFont(string fontFile, string textureFile)
        {
            this.textureFile = textureFile;

            foreach (string line in File.ReadAllLines(fontFile))
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                // Collects key=value pairs, where the value is either a quoted run that may hold
                // spaces or a run of non-whitespace, with the quotes trimmed; for example face="A
                // B" size=32 gives face = A B and size = 32.
                foreach (Match pair in Regex.Matches(line, "(\\w+)=(\"[^\"]*\"|\\S+)"))
                {
                    values[pair.Groups[1].Value] = pair.Groups[2].Value.Trim('"');
                }

                // The tag is the line's first word. Tags other than these four, including kernings
                // with a trailing s, are ignored.
                switch (line.Split(' ')[0])
                {
                    case "info":
                        // The absolute value is taken so the scale in AddString stays positive.
                        fontSize = Math.Abs(Number(values, "size"));
                        break;
                    case "common":
                        lineHeight = Number(values, "lineHeight");
                        textureWidth = Number(values, "scaleW");
                        textureHeight = Number(values, "scaleH");
                        break;
                    case "char":
                        BitmapCharacter character = new BitmapCharacter();
                        character.X = Number(values, "x");
                        character.Y = Number(values, "y");
                        character.Width = Number(values, "width");
                        character.Height = Number(values, "height");
                        character.XOffset = Number(values, "xoffset");
                        character.YOffset = Number(values, "yoffset");
                        character.XAdvance = Number(values, "xadvance");
                        // A later char line with the same id replaces the earlier glyph.
                        characters[(char)Number(values, "id")] = character;
                        break;
                    case "kerning":
                        // The first character must already have been read from a char line, or the
                        // dictionary indexer throws KeyNotFoundException.
                        characters[(char)Number(values, "first")].Kerning[(char)Number(values, "second")] =
                            Number(values, "amount");
                        break;
                }
            }
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException and a non-integer value throws
        /// FormatException, so a malformed line stops the constructor.
        /// </summary>
        private static int Number(Dictionary<string, string> values, string key)
        {
            return int.Parse(values[key], CultureInfo.InvariantCulture);
        }

        #region DEVICE CALLBACKS
        public void OnCreateDevice(Device graphicsDevice)
        {
            texture = TextureLoader.FromFile(graphicsDevice, textureFile);
        }

        /// <summary>
        /// The null check lets this run more than once, or before any device was created.
        /// </summary>
        public void OnDestroyDevice()
        {
            if (texture != null)
            {
                texture.Dispose();
                texture = null;
            }
        }

        // The texture is managed: it survives a reset of the device
        public void OnResetDevice(Device graphicsDevice)
        {
        }

        public void OnLostDevice()
        {
        }
        #endregion

        #region STRINGS
        /// <summary>
        /// Lays the text out in the box: glyphs scaled from the font's size to size, words wrapped at
        /// the box width, lines aligned in the box and stacked by the font's line height.
        /// </summary>
        public void AddString(string text, RectangleF box, Align align, float size, ColorValue color, bool kerning)
        {
            // For example, size 16 with a 32-pixel font gives 0.5, which scales offsets, sizes,
            // advances and the line height.
            float scale = size / fontSize;
            int argb = color.ToArgb();
            // glyphs collects the whole string; line holds only the current line, so AlignLine can
            // shift it alone.
            List<FontBox> glyphs = new List<FontBox>();
            List<FontBox> line = new List<FontBox>();
            float x = box.X;
            float y = box.Y;
            float lineWidth = 0;
            int lineNumber = 0;

            // Splitting on single spaces makes an empty word of each extra space; it adds no glyph
            // but still advances the pen by one space. Empty text yields one empty word, and the
            // string is still added with no glyphs.
            string[] words = text.Split(' ');
            for (int wordNumber = 0; wordNumber < words.Length; wordNumber++)
            {
                string word = words[wordNumber];
                float wordWidth = Measure(word, scale, kerning);

                // A line breaks only once it already has glyphs, so a word wider than the box
                // stays on its own line and overflows on the right. The test uses x, which already
                // includes the space after the previous word.
                if (line.Count > 0 && x + wordWidth > box.Right)
                {
                    // Uses the width up to the end of the last word that was placed, excluding the
                    // space after it.
                    AlignLine(line, box, align, lineWidth);
                    line = new List<FontBox>();
                    lineNumber++;
                    x = box.X;
                    // For example, a line height of 38 at scale 0.5 moves the next line down 19
                    // pixels.
                    y += lineHeight * scale;
                }

                for (int i = 0; i < word.Length; i++)
                {
                    BitmapCharacter character;
                    if (!characters.TryGetValue(word[i], out character))
                        continue;

                    FontBox glyph = NewGlyph(character, x, y, scale, argb);
                    glyph.LineNumber = lineNumber;
                    glyph.WordNumber = wordNumber;
                    glyph.WordWidth = wordWidth;
                    glyph.SizeScale = scale;
                    glyph.Character = word[i];
                    glyph.BitmapCharacter = character;
                    line.Add(glyph);
                    glyphs.Add(glyph);

                    // Kerning applies only within a word, because pairs across a space are never
                    // adjacent in word.
                    x += Advance(word, i, kerning) * scale;
                }
                // Set after every word, so it ends as the right edge of the last word measured
                // from the box's left, excluding the space that follows.
                lineWidth = x - box.X;
                // The space is never kerned, and it advances by 0 when the font has no space
                // glyph.
                x += Advance(" ", 0, false) * scale;
            }
            AlignLine(line, box, align, lineWidth);

            strings.Add(glyphs);
            lineHeights.Add(lineHeight * scale);
        }

        /// <summary>
        /// Sums the same scaled advances the placement loop uses, so the width equals the pen's
        /// movement across the word, not the right edge of its last glyph.
        /// </summary>
        private float Measure(string word, float scale, bool kerning)
        {
            float width = 0;
            for (int i = 0; i < word.Length; i++)
            {
                width += Advance(word, i, kerning) * scale;
            }
            return width;
        }

        // The advance of text[i], with the kerning of the pair it starts when asked
        private int Advance(string text, int i, bool kerning)
        {
            BitmapCharacter character;
            if (!characters.TryGetValue(text[i], out character))
                return 0;

            int amount;
            // The last character of text has no following pair. For example, in AV with kerning
            // on, A advances by its XAdvance plus the A-V amount.
            if (kerning && i + 1 < text.Length && character.Kerning.TryGetValue(text[i + 1], out amount))
                return character.XAdvance + amount;
            return character.XAdvance;
        }

        /// <summary>
        /// Builds the glyph's quad in screen pixels. Its corners are the pen position plus the
        /// scaled offsets and size, and its texture coordinates are the glyph's pixel rectangle
        /// divided by the texture size; for example, X 64 and Width 16 in a 256-wide texture give u
        /// from 0.25 to 0.3125.
        /// </summary>
        private FontBox NewGlyph(BitmapCharacter character, float x, float y, float scale, int color)
        {
            float left = x + character.XOffset * scale;
            float top = y + character.YOffset * scale;
            float right = left + character.Width * scale;
            float bottom = top + character.Height * scale;
            float u0 = character.X / textureWidth;
            float v0 = character.Y / textureHeight;
            float u1 = (character.X + character.Width) / textureWidth;
            float v1 = (character.Y + character.Height) / textureHeight;

            return new FontBox(
                new CustomVertex.TransformedColoredTextured(left, top, 0, 1, color, u0, v0),
                new CustomVertex.TransformedColoredTextured(right, top, 0, 1, color, u1, v0),
                new CustomVertex.TransformedColoredTextured(left, bottom, 0, 1, color, u0, v1),
                new CustomVertex.TransformedColoredTextured(right, bottom, 0, 1, color, u1, v1));
        }

        /// <summary>
        /// Center shifts by half the spare width and Right by all of it; in a 400-wide box a
        /// 150-wide line moves 125 or 250. A line wider than the box gets a negative shift.
        /// </summary>
        private static void AlignLine(List<FontBox> line, RectangleF box, Align align, float lineWidth)
        {
            float shift = align == Align.Left ? 0 :
                align == Align.Center ? (box.Width - lineWidth) / 2 : box.Width - lineWidth;
            foreach (FontBox glyph in line)
            {
                glyph.X += shift;
            }
        }

        public void ClearString(int index)
        {
            // Later strings move down one index, and an index out of range throws
            // ArgumentOutOfRangeException.
            strings.RemoveAt(index);
            lineHeights.RemoveAt(index);
        }

        public void ClearStrings()
        {
            strings.Clear();
            lineHeights.Clear();
        }

        public float GetLineHeight(int index)
        {
            return lineHeights[index];
        }
        #endregion

        /// <summary>
        /// Draws every glyph quad with the font texture, in its colour.
        /// </summary>
        public void Render(Device graphicsDevice)
        {
            // The vertices of every string are rebuilt into a single array on each call.
            List<CustomVertex.TransformedColoredTextured> vertices = new List<CustomVertex.TransformedColoredTextured>();
            foreach (List<FontBox> glyphs in strings)
            {
                foreach (FontBox glyph in glyphs)
                {
                    vertices.AddRange(glyph.Vertices);
                }
            }
            if (vertices.Count == 0)
                return;

            graphicsDevice.SetTexture(0, texture);
            graphicsDevice.VertexFormat = CustomVertex.TransformedColoredTextured.Format;
            graphicsDevice.SetRenderState(RenderStates.AlphaBlendEnable, true);
            // The triangle count is the vertex count divided by three; alpha blending is left
            // enabled on the device afterwards.
            graphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices.Count / 3, vertices.ToArray());
        }
    }
}
