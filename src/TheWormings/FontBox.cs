/*
 * Holds one text character as a screen-space quad split into two triangles, with the glyph data,
 * size scale and line, word and word-width values stored beside it.
 */
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace TheWormings
{
    public class FontBox : TransformedBox
    {
        int lineNumber;
        int wordNumber;
        float sizeScale;
        BitmapCharacter bitmapChar;
        char character;
        float wordWidth;

        public int LineNumber
        {
            get { return lineNumber; }
            set { lineNumber = value; }
        }

        public int WordNumber
        {
            get { return wordNumber; }
            set { wordNumber = value; }
        }
        
        public float WordWidth
        {
            get { return wordWidth; }
            set { wordWidth = value; }
        }

        public BitmapCharacter BitmapCharacter
        {
            get { return bitmapChar; }
            // Keeps a clone rather than the caller's object, so later changes to the passed glyph
            // do not reach this box; a null value throws when Clone is called.
            set { bitmapChar = (BitmapCharacter)value.Clone(); }
        }

        public char Character
        {
            get { return character; }
            set { character = value; }
        }

        public float SizeScale
        {
            get { return sizeScale; }
            set { sizeScale = value; }
        }

        public FontBox(CustomVertex.TransformedColoredTextured topLeft, CustomVertex.TransformedColoredTextured topRight,
                CustomVertex.TransformedColoredTextured bottomLeft, CustomVertex.TransformedColoredTextured bottomRight)
        {
            // Six vertices make two triangles of three: topLeft, bottomRight, bottomLeft, then
            // topLeft, topRight, bottomRight, so both share the top-left to bottom-right diagonal.
            vertices = new CustomVertex.TransformedColoredTextured[6];

            vertices[0] = topLeft;
            vertices[1] = bottomRight;
            vertices[2] = bottomLeft;
            vertices[3] = topLeft;
            vertices[4] = topRight;
            vertices[5] = bottomRight;
        }
    }
}
