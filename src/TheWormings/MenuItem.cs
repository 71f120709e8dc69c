/*
 * Holds one menu entry's label, horizontal alignment and screen rectangle, and tests whether a
 * mouse position falls inside that rectangle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TheWormings
{
    public class MenuItem
    {
        #region FIELDS
        Point position;
        int width;
        int height;
        Rectangle boundingBox;

        protected string label;
        protected BitmapFont.Align labelHAlignment;

        #endregion

        #region PROPERTIES
        public Rectangle BoundingBox
        {
            get { return boundingBox; }
        }

        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        public BitmapFont.Align LabelHAligment
        {
            get { return labelHAlignment; }
            set { labelHAlignment = value; }
        }
        #endregion

        public MenuItem(Point pos, int width, int height, string label, BitmapFont.Align labelHorAl)
        {
            position = pos;
            this.width = width;
            this.height = height;
            this.label = label;
            this.labelHAlignment = labelHorAl;
            genBoundingBox();

        }

        /// <summary>
        /// Position and size stay at their defaults here, so the bounding box is empty and no hit
        /// test succeeds until UpdateXYSize is called.
        /// </summary>
        public MenuItem(string label, BitmapFont.Align labelHorAl)
        {
            this.label = label;
            this.labelHAlignment = labelHorAl;
        }

        //For collision with menu items
        public void genBoundingBox()
        {
            // Must be rebuilt whenever position, width or height change, as UpdateXYSize does; the
            // hit test reads only the rectangle, not those fields.
            boundingBox = new Rectangle(position.X, position.Y, width, height);
        }

        public bool OnMouseMove(MouseEventArgs e)
        {
            // Rectangle.Contains includes the left and top edges but excludes the right and bottom
            // ones.
            if (boundingBox.Contains(e.X, e.Y))
                return true;
            else
                return false;
        }

        public void UpdateXYSize(Point pos, int width, int height)
        {
            position = pos;
            this.width = width;
            this.height = height;

            genBoundingBox();
        }
    }
}
