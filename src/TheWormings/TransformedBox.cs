using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;

namespace TheWormings
{
	/// <summary>
	/// Used to draw an eventually textured box, if wanted using only a common Sprite object.
	/// </summary>
	public class TransformedBox : ICloneable
	{
		#region Attributes
		/// <summary>
		/// The mandatory field, of this class, used to build the object.
		/// It defines the vertices coordinates and the way the are connected.
		/// </summary>
		protected CustomVertex.TransformedColoredTextured[] vertices;

		/// <summary>
		/// Gets or sets the coordinates of vertices.<br></br>
		/// Assumes that the array has already been initialized.
		/// </summary>
		public CustomVertex.TransformedColoredTextured[] Vertices
		{
			get{ return vertices;}
			set
			{
				// This is valid only if the vertices' array has been initialized
				value.CopyTo(vertices, 0);
			}
		}

		/// <summary>
		/// Gets the top left vertex having X and Y attibute
		/// </summary>
		public CustomVertex.TransformedColoredTextured TopLeftVertex
		{
			get{ return vertices[0];}
		}

		/// <summary>
		/// Gets the top right vertex having X and Y attibute
		/// </summary>
		public CustomVertex.TransformedColoredTextured TopRightVertex
		{
			get{ return vertices[4];}
		}

		/// <summary>
		/// Gets the bottom left vertex having X and Y attibute
		/// </summary>
		public CustomVertex.TransformedColoredTextured BottomLeftVertex
		{
			get{ return vertices[2];}
		}

		/// <summary>
		/// Gets the bottom right vertex having X and Y attibute
		/// </summary>
		public CustomVertex.TransformedColoredTextured BottomRightVertex
		{
			get{ return vertices[5];}
		}

		/// <summary>
		/// Gets or sets the X locatation of the box.
		/// </summary>
		public float X
		{
			get{ return vertices[0].X;}
			set
			{
				// Width is read before moving so the box shifts without resizing, e.g. X 10 to 50
				// with width 100 puts the right edge at 150.
				float oldWidth = Width;
				vertices[0].X = value;
				vertices[1].X = value + oldWidth;
				vertices[2].X = value;
				vertices[3].X = value;
				vertices[4].X = value + oldWidth;
				vertices[5].X = value + oldWidth;
			}
		}

		/// <summary>
		/// Gets or sets the Y location of the box.
		/// </summary>
		public float Y
		{
			get { return vertices[0].Y;}
			set
			{
				// Height is kept the same way as width is in X.
				float oldHeight = Height;
				vertices[0].Y = value;
				vertices[1].Y = value + oldHeight;
				vertices[2].Y = value + oldHeight;
				vertices[3].Y = value;
				vertices[4].Y = value;
				vertices[5].Y = value + oldHeight;
			}
		}

		/// <summary>
		/// Gets or sets the width of the box.
		/// </summary>
		public float Width
		{
			// Assumes an axis-aligned box: top right minus top left.
			get{ return vertices[4].X - vertices[0].X;}
			set
			{
				// Only right-side vertices move; the left edge stays anchored. Height does the
				// same with the bottom edge.
				vertices[1].X = vertices[0].X + value;
				vertices[4].X = vertices[0].X + value;
				vertices[5].X = vertices[0].X + value;
			}
		}

		/// <summary>
		/// Gets or sets the height of the box.
		/// </summary>
		public float Height
		{
			get{ return vertices[2].Y - vertices[0].Y;}
			set
			{
				vertices[1].Y = vertices[0].Y + value;
				vertices[2].Y = vertices[0].Y + value;
				vertices[5].Y = vertices[0].Y + value;
			}
		}

		/// <summary>
		/// Gets the rightmost position of the box.
		/// </summary>
		public float RightX
		{
			get{ return X + Width;}
		}

		/// <summary>
		/// Gets the bottommost position of the box.
		/// </summary>
		public float BottomY
		{
			get{ return Y + Height;}
		}

		public int TransfomedBoxColor
		{
			get{ return vertices[0].Color;}
			set
			{
				for(int i = 0; i < 6; i++)
				{
					vertices[i].Color = value;
				}
			}
		}
		#endregion

		#region Constructor(s)
		public TransformedBox()
		{
		}

		/// <summary>
		/// Constructs a new TransformedBox with specified coordinates for the vertices and specified color.
		/// </summary>
		/// <param name="topLeft">The coordinates for the top left vertex, the color is added.</param>
		/// <param name="topRight">The coordinates for the top right vertex, the color is added.</param>
		/// <param name="bottomLeft">The coordinates for the bottom left vertex, the color is added.</param>
		/// <param name="bottomRight">The coordinates for the bottom right vertex, the color is added.</param>
		public TransformedBox(CustomVertex.TransformedColoredTextured topLeft, CustomVertex.TransformedColoredTextured topRight, CustomVertex.TransformedColoredTextured bottomLeft, CustomVertex.TransformedColoredTextured bottomRight)
		{
			// Six vertices form two triangles, (TL, BR, BL) and (TL, TR, BR). Entries 0 and 3 both
			// hold TL, and entries 1 and 5 both hold BR, so setters must update every copy.
			vertices = new CustomVertex.TransformedColoredTextured[6]; 
			vertices[0] = topLeft;
			vertices[1] = bottomRight;
			vertices[2] = bottomLeft;
			vertices[3] = topLeft;
			vertices[4] = topRight;
			vertices[5] = bottomRight;
		}
		#endregion

		#region Methods	
		/// <summary>
		/// A string representation of the object.
		/// </summary>
		public override string ToString()
		{
			string result = "X = " + X.ToString(); 
			result += "\nY = " + Y.ToString(); 
			result += "\nWidth = " + Width.ToString(); 
			result += "\nHeight = " + Height.ToString(); 
			return result;
		}

		/// <summary>
		/// Makes a copy of the object.
		/// </summary>
		public object Clone()
		{
			// The new box builds its own array from the four corners, so changing the clone leaves
			// this box unchanged.
			return new TransformedBox(vertices[0], vertices[4], vertices[2], vertices[5]);
		}
		#endregion
	}
}
