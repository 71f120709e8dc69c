using System;
using System.Collections.Generic;

namespace TheWormings
{
    /// <summary>
    /// One glyph of a BitmapFont: its place in the font texture, its offsets and advance, and the
    /// kerning with the characters that may follow it (all in the font's own pixels).
    /// </summary>
    public class BitmapCharacter : ICloneable
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public int XOffset;
        public int YOffset;
        public int XAdvance;
        public Dictionary<char, int> Kerning = new Dictionary<char, int>();

        /// <summary>
        /// The copy is shallow: the clone and the original share one Kerning dictionary, so a pair
        /// added to either shows in both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
