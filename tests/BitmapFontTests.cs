/*
 * Layout tests of BitmapFont with the shipped DejaVuSans description and no device: only the
 * constructor's parsing and AddString run, and the glyph lists are read from the private strings
 * field by reflection. Each test adds strings to a fresh font, so its first string is at index 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace TheWormings.Tests
{
    /// <summary>
    /// BitmapFont's layout of strings with the shipped font (size 32, line height 38).
    /// </summary>
    public class BitmapFontTests
    {
        /// <summary>
        /// The texture name is never loaded, because OnCreateDevice is not called.
        /// </summary>
        private readonly BitmapFont font = new BitmapFont(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data/Fonts/DejaVuSans.fnt"), "unused.png");
        private readonly ColorValue white = ColorValue.FromColor(Color.White);

        private List<FontBox> Glyphs(int index)
        {
            return Game.Get<List<List<FontBox>>>(font, "strings")[index];
        }

        [Fact]
        public void WordsWrapAtTheBoxWidthAndLinesStackByTheLineHeight()
        {
            // Size 16 with a 32-pixel font gives scale 0.5. The 11 glyphs are the letters of the
            // three words; spaces make no glyph.
            font.AddString("one two three", new RectangleF(10, 20, 100, 100), BitmapFont.Align.Left, 16, white, true);

            List<FontBox> glyphs = Glyphs(0);
            Assert.Equal(11, glyphs.Count);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1 }, glyphs.Select(glyph => glyph.LineNumber));
            Assert.True(glyphs.All(glyph => glyph.RightX <= 110));
            Assert.Equal(2, glyphs[10].WordNumber);
            Assert.Equal(0.5f, glyphs[0].SizeScale);
            // A line height of 38 at scale 0.5.
            Assert.Equal(19, font.GetLineHeight(0));
            Assert.Equal(19, glyphs[6].Y - glyphs[3].Y, 3);            // the t of two and of three
            // The first glyph of each line starts at the box's left, moved only by its small
            // XOffset.
            Assert.InRange(glyphs[0].X, 10, 12);
            Assert.InRange(glyphs[6].X, 10, 12);
        }

        [Fact]
        public void LinesAreAlignedLeftCenterOrRightInTheBox()
        {
            RectangleF box = new RectangleF(100, 0, 400, 50);
            font.AddString("Wormings", box, BitmapFont.Align.Left, 32, white, true);
            font.AddString("Wormings", box, BitmapFont.Align.Center, 32, white, true);
            font.AddString("Wormings", box, BitmapFont.Align.Right, 32, white, true);

            float width = Glyphs(0).Last().RightX - Glyphs(0)[0].X;
            Assert.InRange(Glyphs(0)[0].X, 100, 103);
            // Center's shift is half of Right's, so its first glyph lies midway between the left
            // and right layouts.
            Assert.Equal((Glyphs(0)[0].X + Glyphs(2)[0].X) / 2, Glyphs(1)[0].X, 3);
            // The right edge falls just short of the box's edge, because the line width is the sum
            // of advances, not the last glyph's right edge.
            Assert.InRange(Glyphs(2).Last().RightX, 496, 500);
            Assert.Equal(width, Glyphs(2).Last().RightX - Glyphs(2)[0].X, 2);
        }

        [Fact]
        public void KerningPairsAreAppliedWhenAsked()
        {
            font.AddString("AV", new RectangleF(0, 0, 400, 50), BitmapFont.Align.Left, 32, white, false);
            font.AddString("AV", new RectangleF(0, 0, 400, 50), BitmapFont.Align.Left, 32, white, true);

            int amount = Glyphs(0)[0].BitmapCharacter.Kerning['V'];
            Assert.True(amount < 0);
            // At size 32 the scale is 1, so kerning moves V by exactly the A-V amount.
            Assert.Equal(Glyphs(0)[1].X + amount, Glyphs(1)[1].X, 3);
        }

        [Fact]
        public void StringsAreClearedOneByOneOrAll()
        {
            font.AddString("first", new RectangleF(0, 0, 400, 50), BitmapFont.Align.Left, 32, white, true);
            font.AddString("second", new RectangleF(0, 0, 400, 50), BitmapFont.Align.Left, 16, white, true);
            font.AddString("third", new RectangleF(0, 0, 400, 50), BitmapFont.Align.Left, 64, white, true);

            // Removing the middle string moves "third" to index 1, with its height 38 x 2 = 76.
            font.ClearString(1);
            Assert.Equal('t', Glyphs(1)[0].Character);
            Assert.Equal(76, font.GetLineHeight(1));
            font.ClearStrings();
            Assert.Empty(Game.Get<List<List<FontBox>>>(font, "strings"));
        }
    }
}
