/*
 * Base for on-screen controls: it holds the position, size and bounding box, the hotspot
 * rectangles that subclasses fill in, and an optional label font with three configurable sizes.
 * All input handlers return false by default, meaning the event was not consumed. A subclass
 * overrides only the handlers it needs and returns true to claim an event. The device callbacks
 * forward to the font when one exists, and Draw is left to each subclass.
 */
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using System.Drawing;


namespace TheWormings
{
    public abstract class Widget
    {
        public enum LabelSize
        {
            MIN,
            MEDIUM,
            MAX
        }
        /// <summary>
        /// Callback signature through which a widget reports its id and an event payload to its
        /// owner.
        /// </summary>
        public delegate void SendEventToOwner(int widgetID, object data);

        protected Point position;
        public Point Position
        {
            get { return position; }
        }
        protected int width;
        public int Width
        {
            get { return width; }
        }
        protected int height;
        public int Height
        {
            get { return height; }
        }
        protected bool visible = true;
        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }
        protected int widgetID;
        public int WidgetID
        {
            get { return widgetID; }
        }
        /// <summary>
        /// Kept in step with position and size by GenBoundingBox or by the rectangle overload of
        /// UpdateXYSize.
        /// </summary>
        protected Rectangle boundingBox;
        public Rectangle BoundingBox
        {
            get { return boundingBox; }
        }

        /// <summary>
        /// Clickable areas in screen coordinates; each subclass decides how many there are and what
        /// they mean.
        /// </summary>
        protected RectangleF[] hotspots;

        // ***** Label *****
        protected BitmapFont font;
        protected string label;
        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        public LabelSize CurrentLabelSize
        {
            get {
                // Uses exact float comparison against the configured sizes: if min and medium are
                // equal, MIN wins, and any size that matches neither is reported as MAX.
                if (this.currentLabelSize == this.labelMinSize) return LabelSize.MIN;
                if (this.currentLabelSize == this.labelMediumSize) return LabelSize.MEDIUM;
                else return LabelSize.MAX;
            }
            set { 
                switch(value) 
                {
                    // A value outside the three cases leaves the size unchanged.
                    case LabelSize.MIN : this.currentLabelSize = this.labelMinSize; break;
                    case LabelSize.MEDIUM: this.currentLabelSize = this.labelMediumSize; break;
                    case LabelSize.MAX: this.currentLabelSize = this.labelMaxSize; break;
                }
            }
        }

        protected BitmapFont.Align labelHAlignment;
        public BitmapFont.Align LabelHAligment
        {
            get { return labelHAlignment; }
            set { labelHAlignment = value; }
        }

        
        protected ColorValue labelColor;
        public ColorValue LabelColor
        {
            get { return labelColor; }
            set { labelColor = value; }
        }
        protected float labelMinSize;
        protected float labelMaxSize;
        protected float labelMediumSize;
        protected float currentLabelSize;
        
        // ------


        // ********** Callback to send events to the Owner **********
        protected SendEventToOwner SendEvent;
        // ---------- Callback to send events to the Owner ----------

        
        protected virtual void GenBoundingBox()
        {
            // Copies the position and size; call it after changing either, because hit tests read
            // the box.
            boundingBox.X = position.X;
            boundingBox.Y = position.Y;
            boundingBox.Width = width;
            boundingBox.Height = height;
        }
        // input events
        public virtual bool OnMouseClick(MouseEventArgs e)
        {
            // Default: the event is not handled.
            return false;
        }
        public virtual bool OnMouseDoubleClick(MouseEventArgs e)
        {
            return false;
        }
        public virtual bool OnMouseDown(MouseEventArgs e)
        {
            return false;
        }
        public virtual bool OnMouseUp(MouseEventArgs e)
        {
            return false;
        }
        public virtual bool OnMouseMove(MouseEventArgs e)
        {
            return false;
        }
         public virtual bool OnMouseWheel(MouseEventArgs e)
        {
            return false;
        }
        
        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            return false;
        }
        public virtual bool OnKeyUp(KeyEventArgs e)
        {
            return false;
        }
        public virtual bool OnKeyPress(KeyPressEventArgs e)
        {
            return false;
        }
        // ---------------

        public virtual void Initialize()
        { 
        }
         
        // Update XY
        public virtual void UpdateXYSize(Point pos, int newWidth, int newHeight)
        {
            // Recomputes the box from the new position and size.
            position = pos;
            width = newWidth;
            height = newHeight;
            GenBoundingBox();
        }
         
        public virtual void UpdateXYSize(Rectangle newBoundingBox)
        {
            position.X = newBoundingBox.X;
            position.Y = newBoundingBox.Y;
            width = newBoundingBox.Width;
            height = newBoundingBox.Height;
            // Takes the given rectangle as the box directly rather than calling GenBoundingBox.
            boundingBox = newBoundingBox;
        }
        
        // DirectX callbacks
        public virtual void OnCreateDevice(Device graphicsDevice)
        {
            // The font is optional; a widget without a label skips it.
            if (this.font != null)
            {
                this.font.OnCreateDevice(graphicsDevice);
            }
        }
        public virtual void OnDestroyDevice()
        {
            if (this.font != null)
            {
                this.font.OnDestroyDevice();
            }
        }
        public virtual void OnResetDevice(Device graphicsDevice)
        {
            if (this.font != null)
            {
                this.font.OnResetDevice(graphicsDevice);
            }
        }
        public virtual void OnLostDevice()
        {
            if (this.font != null)
            {
                this.font.OnLostDevice();
            }
        }
        // Draw Call
        // should be overridden
        public abstract void Draw(Device graphicsDevice, Sprite batchSprite);
       

    }
}
