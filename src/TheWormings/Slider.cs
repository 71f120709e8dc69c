using System;
using System.Windows;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;
using System.Windows.Forms;
using Nini.Config;
using Nini.Util;

namespace TheWormings
{
    /// <summary>
    /// This is a customized widget, even if it doesn't do anything major.
    /// It represents a slider with a sliding marker. The range is set in the
    /// constructor and updated internally. So, as long as the widget is initialized,
    /// all you need to do is move the marker around. This demonstrates
    /// how a more complicated widget can be built.
    /// </summary>
    public class Slider : Widget
    {
        /// <summary>
        /// this is the step used for increment and decrement. See below the 
        /// OnKeyDown function. If you press right or left, the marker will be incremented
        /// or decremented with the value of step.
        /// </summary>
        private const int step = 2;

        /// <summary>
        /// Store the min and max values required
        /// </summary>
        float rangeMin;
        float rangeMax;

        /// <summary>
        /// The position of the marker in the range of rangeMin to rangeMax
        /// </summary>
        float markerPosition;

        /// <summary>
        /// Textures for marker appearance
        /// </summary>
        Texture normalMarkerTexture;
        Texture selectedMarkerTexture;

        /// <summary>
        /// Absolute min and max values (screen ranges)
        /// </summary>
        float absoluteRangeMin;
        float absoluteRangeMax;

        /// <summary>
        /// the absolute marker position in screen coordinates
        /// </summary>
        float absoluteMarkerPosition;

        //the dimensiosn of the marker
        SizeF markerSize;

        //Whether the lable should be int or float format
        bool intFormatLabels;

        //the point where the user pressed the mouse down
        float dragPoint;

        //Highlight marker flag
        bool markerIsHighlighted;

        //Dragging flag
        bool draggingMarker;

        //The colors of the line and the end-points
        Color lineColor;
        Color stopsColor;
        // Color of the marker value number
        ColorValue valueColor;

        /// <summary>
        /// Read-only property to read min value of the range
        /// </summary>
        public float RangeMin
        {
            get { return rangeMin; }
        }

        /// <summary>
        /// Read-only property to read max value of the range
        /// </summary>
        public float RangeMax
        {
            get { return rangeMax; }
        }

        /// <summary>
        /// A property to set the current marker position based on a value
        /// in the given range. Can also be read.
        /// </summary>
        public float MarkerPosition
        {
            get { return markerPosition; }
            set
            {
                // Out-of-range values are clamped, and the screen position is set straight to the
                // end, so this branch needs no division.
                if (value < rangeMin)
                {
                    markerPosition = rangeMin;
                    absoluteMarkerPosition = absoluteRangeMin;
                }
                else if (value > rangeMax)
                {
                    markerPosition = rangeMax;
                    absoluteMarkerPosition = absoluteRangeMax;
                }
                else
                {
                    // rangeMax must differ from rangeMin, or this float division yields NaN or
                    // infinity. Example: range 0..100 on screen 200..400, value 25 gives 200 + 200
                    // / 100 * 25 = 250.
                    markerPosition = value;
                    //calculate the absolut position in screen coords
                    absoluteMarkerPosition = absoluteRangeMin +
                        ((absoluteRangeMax - absoluteRangeMin) / (rangeMax - rangeMin) * (markerPosition - rangeMin));
                }

                //generate the new hotspot for the marker based on its new position
                genHotspots();
                //rebuild the lables / numbers to reflect the new position
                BuildText(true, intFormatLabels);
                // The owner is notified on every assignment, including clamped, unchanged and
                // keyboard-stepped ones.
                SendEvent(widgetID, markerPosition);
            }
        }

        public Texture NormalMarkerTexture
        {
            set { normalMarkerTexture = value; }
        }

        public Texture SelectedMarkerTexture
        {
            set { selectedMarkerTexture = value; }
        }

        /// <summary>
        /// The function to build the marker with an initial position
        /// Use this function to initialize the slider when it's given
        /// all required parameters including screen placement.
        /// Use the default constructor if you know the coordinates
        /// but want to place it on the screen later
        /// </summary>
        /// <param name="s">the Game State must be passed in</param>
        /// <param name="id">This is the id to be used for event management</param>
        /// <param name="pos">screen coordinates</param>
        /// <param name="rangeMin">min value for the slider and marker</param>
        /// <param name="rangeMax">max value for the slider and marker</param>
        /// <param name="markerPosition">this has to be a value in the [min,max] range</param>
        /// <param name="intFormatLabels">if true, labels look like 1 and not 1.0</param>
        public Slider(GameState s, int id, Point pos, int width, int height,
            float rangeMin, float rangeMax, float markerPosition,
            bool intFormatLabels)
        {
            //keep the Callback function to OnWidget from the game state
            SendEvent = new SendEventToOwner(s.OnWidget);
            //assign a range min
            this.rangeMin = rangeMin;
            //assign a range max
            this.rangeMax = rangeMax;
            //starting marker position
            this.markerPosition = ((markerPosition <= rangeMax) && (markerPosition >= rangeMin)) ?
                markerPosition : rangeMin + (rangeMax - rangeMin) / 2;
            //assign a position
            this.position = pos;
            this.height = height;
            this.width = width;
            //Calculate absolute ranges is screen coords(mouse based)
            absoluteRangeMin = position.X;
            // The value range maps linearly onto the widget's horizontal span in screen pixels.
            absoluteRangeMax = position.X + this.width;
            //calculate the absolute marker position
            absoluteMarkerPosition = absoluteRangeMin +
                ((absoluteRangeMax - absoluteRangeMin) / (rangeMax - rangeMin) * (this.markerPosition - rangeMin));
            //assign id
            this.widgetID = id;
            //allocate hotspots
            this.hotspots = new RectangleF[2];
            // markerSize is still zero here, so the marker hotspot has no area until UpdateXYSize
            // sets the size.
            GenBoundingBox();
            //generate hotspots
            genHotspots();
            Initialize();
            this.intFormatLabels = intFormatLabels;
        }

        /// <summary>
        /// Please see the previous constructor for variable overview
        /// This constructor doesn't assign screen positions. Use this constructor
        /// when you know the range of the slider ahead of time and don't change it
        /// at runtime but the size and position must be set later.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="rangeMin"></param>
        /// <param name="rangeMax"></param>
        /// <param name="markerPosition"></param>
        /// <param name="intFormatLabels"></param>
        public Slider(GameState s, int id, float rangeMin, float rangeMax,
            float markerPosition, bool intFormatLabels)
        {
            SendEvent = new SendEventToOwner(s.OnWidget);
            this.rangeMin = rangeMin;
            this.rangeMax = rangeMax;
            // An out-of-range start falls back to the midpoint, e.g. range 0..10 given -3 starts
            // at 5. Screen ranges, marker position and hotspots stay zero until UpdateXYSize runs.
            this.markerPosition = ((markerPosition <= rangeMax) && (markerPosition >= rangeMin)) ?
                markerPosition : rangeMin + (rangeMax - rangeMin) / 2;
            this.widgetID = id;
            this.hotspots = new RectangleF[2];
            Initialize();
            this.intFormatLabels = intFormatLabels;
        }

        public override bool OnMouseDown(MouseEventArgs e)
        {
            // The box is grown by half a marker on every side, so a marker sitting at either end,
            // half outside the box, still catches clicks.
            RectangleF testRect = new RectangleF(boundingBox.X - markerSize.Width / 2,
                boundingBox.Y - markerSize.Height / 2, boundingBox.Width + markerSize.Width,
                boundingBox.Height + markerSize.Height);

            if (testRect.Contains(e.Location))
            {
                if (hotspots[0].Contains(e.Location))
                {
                    // dragPoint is the reference for the relative movement computed in
                    // OnMouseMove.
                    dragPoint = e.Location.X;
                    markerIsHighlighted = true;
                    draggingMarker = true;
                    return true;
                }
                else if (hotspots[1].Contains(e.Location))
                {
                    //this triggers jumping the marker around - no drag service
                    //you can disable this if you don't want it
                    dragPoint = e.Location.X;
                    // A click on the track maps its x straight to a value: on screen 200..400 with
                    // range 0..100, a click at 300 gives 50.
                    float movement = (dragPoint - absoluteRangeMin) /
                        (absoluteRangeMax - absoluteRangeMin) *
                        (rangeMax - rangeMin);
                    MarkerPosition = rangeMin + movement;
                    markerIsHighlighted = true;
                    draggingMarker = true;
                    return true;
                }
                // Clicks near the slider but off the marker and track are consumed without
                // changing the value.
                return true; 
            }
            markerIsHighlighted = false;
            return false;

        }

        /// <summary>
        /// cancels the current drag operation
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnMouseUp(MouseEventArgs e)
        {
            draggingMarker = false;
            return false;
        }

        /// <summary>
        /// Does movement processing, e.g. drag. Undertakes navigation / execution
        /// in the vertices depending on where the mouse moved towards
        /// </summary>
        /// <returns></returns>
        public override bool OnMouseMove(MouseEventArgs e)
        {
            if (draggingMarker)
            {
                // x is clamped to the widget span, and dragPoint keeps the clamped value, so
                // dragging past an end stops there and moving back resumes from that end.
                int x = e.Location.X;
                //don't return value for dragging outside of control
                if (x < position.X)
                {
                    x = position.X;
                }
                if (x > (position.X + width))
                { 
                    x= position.X + width;
                }
                //update marker drag point
                float change = x - dragPoint;
                dragPoint = x;
                //find movement along ranges
                float movement = (change / (absoluteRangeMax - absoluteRangeMin)) *
                    (rangeMax - rangeMin);
                // Movement is relative and accumulates onto the current value; the setter clamps
                // it. A 20 px drag over a 200 px span with range 0..100 adds 10.
                MarkerPosition = markerPosition + movement;
                return true;
            }

            //for the case when we are not dragging, rollover effect
            RectangleF testRect = new RectangleF(boundingBox.X - markerSize.Width / 2,
                boundingBox.Y - markerSize.Height / 2,
                boundingBox.Width + markerSize.Width,
                boundingBox.Height + markerSize.Height);

            if (testRect.Contains(e.Location))
            {
                if (hotspots[0].Contains(e.Location))
                {
                    markerIsHighlighted = true;
                }
                else
                {
                    markerIsHighlighted = false;
                }
                return true;
            }
            markerIsHighlighted = false;
            return false;
        }

        /// <summary>
        /// Monitor Left and Right buttons being pressed as navigation for the slider
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                //when buttons are being pressed, keyborad navigation traverses
                markerIsHighlighted = true;
                // The step is a fixed 2 regardless of the range, so on a range of 0..1 one press
                // jumps from end to end.
                Decrement();
                return true;
            }
            else if (e.KeyCode == Keys.Right)
            {
                markerIsHighlighted = true;
                Increment();
                return true;
            }
            return false;
        }

        public override bool OnKeyUp(KeyEventArgs e)
        {
            //no traversal with the buttons - keyboard stops
            markerIsHighlighted = false;
            return false;
        }

        /// <summary>
        /// initialize the game: loads the fonts and assigns initial values
        /// </summary>
        public override void Initialize()
        {
            // read the configuration file 
            IConfigSource source = Wormings.Settings;
            //expand the keys on read
            source.ExpandKeyValues();

            labelHAlignment = BitmapFont.Align.Center;
            labelColor = ColorValue.FromColor(Color.LightCoral);
            valueColor = ColorValue.FromColor(Color.Yellow);

            // Initialize color attributes
            lineColor = Color.SlateBlue;
            stopsColor = System.Drawing.Color.Azure;
            labelMinSize = source.Configs["WidgetsConfig"].GetFloat("SliderLabelMinSize");
            labelMediumSize = source.Configs["WidgetsConfig"].GetFloat("SliderLabelMediumSize");
            labelMaxSize = source.Configs["WidgetsConfig"].GetFloat("SliderLabelMaxSize");
            // load fonts
            string fontPathName = source.Configs["WidgetsConfig"].Get("SliderLabelFontFile");
            string texturePathName = source.Configs["WidgetsConfig"].Get("SliderLabelFontTexture");
            font = new BitmapFont(fontPathName, texturePathName);
        }

        /// <summary>
        /// render the control to screen
        /// </summary>
        /// <param name="graphicsDevice"></param>
        /// <param name="batchSprite"></param>
        public override void Draw(Device graphicsDevice, Sprite batchSprite)
        {
            Texture markerTexture;
            PointF absoluteMarkerPos;

            //dispose this object explicitly using 'using to guarantee cleanup
            using (Line sliderLine = new Line(graphicsDevice))
            {
                //step through 4 lines var
                for (int n = 3; n >= 0; n--)
                {
                    // Line thickness scales with label size: 1.0 for MAX, 0.6 for MIN, 0.8
                    // otherwise, e.g. stops 7 * 0.6 = 4.2 px.
                    float lineSizeFactor = (CurrentLabelSize == LabelSize.MAX) ? 1.0f :
                        (CurrentLabelSize == LabelSize.MIN) ? 0.6f : 0.8f;
                    Vector2[] line = new Vector2[2];
                    Color currentLineColor;
                    float lineThikness;
                    // n == 2 is the track along the vertical middle; n == 0 and 1 are the end
                    // stops spanning 33% to 66% of the height. The track is drawn before the
                    // stops, so the stops lie on top.
                    switch (n)
                    {
                        case 0:
                            line[0] = new Vector2(boundingBox.X, boundingBox.Y + boundingBox.Height * 0.33f);
                            line[1] = new Vector2(boundingBox.X, boundingBox.Y + boundingBox.Height * 0.66f);
                            break;
                        case 1:
                            line[0] = new Vector2(boundingBox.X + boundingBox.Width, boundingBox.Y + boundingBox.Height * 0.33f);
                            line[1] = new Vector2(boundingBox.X + boundingBox.Width, boundingBox.Y + boundingBox.Height * 0.66f);
                            break;
                        case 2:
                            line[0] = new Vector2(boundingBox.X, boundingBox.Y + boundingBox.Height * 0.5f);
                            line[1] = new Vector2(boundingBox.X + boundingBox.Width, boundingBox.Y + boundingBox.Height * 0.5f);
                            break;
                    }
                    currentLineColor = (n < 2) ? stopsColor : lineColor;
                    lineThikness = (n < 2) ? 7.0f * lineSizeFactor : 5.0f*lineSizeFactor;
                    sliderLine.Width = lineThikness;
                    sliderLine.Antialias = false;
                    sliderLine.Begin();
                    sliderLine.Draw(line, currentLineColor);
                    sliderLine.End();
                }
            }

            // Labels render after the lines and before the marker, so the marker covers any label
            // it overlaps.
            font.Render(graphicsDevice);

            {
                markerTexture = (!markerIsHighlighted) ? normalMarkerTexture : selectedMarkerTexture;

                {
                    // The marker is centered horizontally on its screen position and vertically on
                    // the box middle.
                    absoluteMarkerPos = new PointF(absoluteMarkerPosition -
                        markerSize.Width / 2, boundingBox.Y +
                        boundingBox.Height / 2 - markerSize.Height / 2);

                    batchSprite.Begin(SpriteFlags.AlphaBlend);
                    batchSprite.Draw2D(markerTexture, 
                        System.Drawing.Rectangle.Empty,
                        markerSize, absoluteMarkerPos, Color.White);
                    batchSprite.End();
                }

            }
        }

        /// <summary>
        /// a method to update sizes in case of a resolution change
        /// </summary>
        /// <param name="newPosition"></param>
        /// <param name="newWidth"></param>
        /// <param name="newHeight"></param>
        public override void UpdateXYSize(Point pos, int newWidth, int newHeight)
        {
            base.UpdateXYSize(pos, newWidth, newHeight);
            absoluteRangeMin = position.X;
            absoluteRangeMax = position.X + width;
            //calculate the absolute marker position
            absoluteMarkerPosition = absoluteRangeMin +
                ((absoluteRangeMax - absoluteRangeMin) / (rangeMax - rangeMin) * (markerPosition - rangeMin));

            // markerSize must be set before genHotspots, since the marker hotspot is sized from
            // it.
            markerSize = (CurrentLabelSize == LabelSize.MAX) ? new SizeF(27.0f, 27.0f) :
              (CurrentLabelSize == LabelSize.MIN) ? new SizeF(19.0f, 19.0f) :
              new SizeF(23.0f, 23.0f);
            BuildText(false, intFormatLabels);
            genHotspots();
        }

        /// <summary>
        /// A method to recreate all fonts when coming back from an app mode
        /// switch or a lost of device
        /// </summary>
        /// <param name="graphicsDevice"></param>
        public override void OnResetDevice(Device graphicsDevice)
        {
            base.OnResetDevice(graphicsDevice);
            BuildText(false, intFormatLabels);
        }

        /// <summary>
        /// A method to set the labels 
        /// </summary>
        private void BuildText(bool currentOnly, bool intFormat)
        {
            //find biggest string in min-max
            int longestLabelLength = Math.Max(rangeMin.ToString().Length,
                rangeMax.ToString().Length);
            //calculate a smallest size for the drawing rectangle
            int w = (int)(longestLabelLength * currentLabelSize);
            //declare the rectangle
            Rectangle drawRect;

            //initialize the position and range values
            int x = 0;
            int y = 0;
            //margin between label and slider
            int distance = 2;
            //value inside the range
            float val = 0;
            //label color
            ColorValue col = labelColor;

            //use only this section when changing the position on the bar
            //moving the marker - use then only the current label
            if (currentOnly == true)
                font.ClearString(2);
            else
                // remove all previous amounts
                font.ClearStrings();

            //iterate through 3 cases, > lower range should be 0 since we re-initialize it from
            //code on app mode switch
            for (int i = currentOnly ? 2 : 0; i < 3; i++)
            {
                // Strings are added in the order min, max, value, so index 2 is always the value
                // label, which is what ClearString(2) relies on. The width w comes from the longer
                // range label, e.g. range 0..100 at size 20 gives 3 * 20 = 60 px.
                switch (i)
                {
                    //min case
                    case 0:
                        // Each label is centered on its x by shifting it left by half of w.
                        x = boundingBox.X - w / 2;
                        // Range labels sit below the top of the box by the label height plus the 2
                        // px margin; the value label sits above it.
                        y = (int)(boundingBox.Y + currentLabelSize + distance);
                        val = rangeMin;
                        break;
                    //max case
                    case 1:
                        x = boundingBox.X + boundingBox.Width - w / 2;
                        y = (int)(boundingBox.Y + currentLabelSize + distance);
                        val = rangeMax;
                        break;
                    //current value case
                    case 2:
                        x = (int)(absoluteMarkerPosition - w / 2);
                        y = (int)(boundingBox.Y - currentLabelSize / 2 - distance);
                        // The color switches only for the last iteration, so the min and max
                        // labels keep labelColor.
                        col = valueColor;
                        val = markerPosition;
                        break;
                }
                //do a int / float cast if requested
                string valueAsString = intFormat ? Convert.ToInt32(val).ToString() : val.ToString();
                //create the rectangle
                drawRect = new Rectangle(x, y, w, (int)currentLabelSize);
                // In int format Convert.ToInt32 rounds halves to even: 2.5 shows as 2, 3.5 as 4.
                font.AddString(valueAsString, drawRect, labelHAlignment,
                    currentLabelSize, col, true);
            }
        }

        /// <summary>
        /// a method to generate hotspots when the slider moves
        /// </summary>
        private void genHotspots()
        {
            hotspots[0] = new RectangleF(absoluteMarkerPosition - markerSize.Width / 2,
                boundingBox.Y + boundingBox.Height / 2 - markerSize.Height / 2,
                markerSize.Width, markerSize.Height);
            // The track hotspot spans the full width and the middle third of the height.
            hotspots[1] = new RectangleF(boundingBox.X, boundingBox.Y + boundingBox.Height * 0.33f,
                boundingBox.Width, boundingBox.Height * 0.33f);
        }

        /// <summary>
        /// Increment and decrement by a step
        /// </summary>
        public void Increment()
        {
            // Stepping goes through the property, so the value is clamped and the owner is
            // notified.
            MarkerPosition += step;
        }

        public void Decrement()
        {
            MarkerPosition -= step;
        }
    }
}
