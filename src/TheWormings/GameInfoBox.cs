using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.Drawing;
using Nini.Config;
using Nini.Util;

namespace TheWormings
{
    /// <summary>
    /// Display instances
    /// </summary>
    public class GameInfoBox : Widget
    {
        /// <summary>
        /// Readonly string in the header for name / type display
        /// </summary>
        public readonly string header;
        private Size screenSize;
        int remainingWorms;
        int savedWorms;
        int savingGoal;

        public Size ScreenSize
        {
            set
            {
                screenSize = value;
                // A new screen size re-clamps the box so it stays on screen, then rebuilds its
                // bounds and text.
                checkDragBounds();
            }
        }

        public int RemainingWorms
        {
            get { return remainingWorms; }
            // Every change rebuilds all strings of the box.
            set { remainingWorms = value; BuildText(); }
        }
        public int SavedWorms
        {
            set { savedWorms = value; BuildText(); }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="s">Game States reference</param>
        /// <param name="id">widget id</param>
        /// <param name="pos">screen position</param>
        /// <param name="boxHeader">name / title for the display</param>
        /// <param name="wormsNumber">how many worms we're starting with</param>
        /// <param name="wormsToBeSaved">the number we need to save</param>
        public GameInfoBox(GameState s, int id, Point pos, string boxHeader,
            int wormsNumber, int wormsToBeSaved, Size screenSize)
        {
            SendEvent = s.OnWidget;
            widgetID = id;
            savingGoal = wormsToBeSaved;
            position = pos;
            this.screenSize = screenSize;
            savedWorms = 0;
            remainingWorms = wormsNumber;
            // header is set before Initialize, which sizes the width from it.
            header = "Level: " + boxHeader;
            Initialize();
        }

        /// <summary>
        /// Block out-of-box drag
        /// </summary>
        private void checkDragBounds()
        {
            //lower-left
            if (position.X < 0)
            {
                position.X = 0;
            }
            if(position.Y<0)
            {
                position.Y = 0;
            }
            //upper-right
            if(position.X+width>screenSize.Width)
            {
                // Right and bottom are checked last, so a box larger than the screen ends at a
                // negative position.
                position.X = screenSize.Width- width;
            }
            if (position.Y + height > screenSize.Height)
            {
                position.Y = screenSize.Height - height;
            }
            GenBoundingBox();
            BuildText();
        }

        /// <summary>
        /// Based on the callbacks from Widget, initialize all required variables
        /// </summary>
        public override void Initialize()
        {
             // read the configuration file 
            IConfigSource source = Wormings.Settings;
            //turn on expanding
            source.ExpandKeyValues();

            //assign size
            currentLabelSize = source.Configs["WidgetsConfig"].GetFloat("GameInfoBoxLabelSize");
            float heightFactor = source.Configs["WidgetsConfig"].GetFloat("GameInfoBoxHeightFactor");
            // load fonts
            string fontPathName = source.Configs["WidgetsConfig"].Get("GameInfoBoxLabelFontFile");
            string texturePathName = source.Configs["WidgetsConfig"].Get("GameInfoBoxLabelFontTexture");
            font = new BitmapFont(fontPathName, texturePathName);

            //set height
            height = (int)(currentLabelSize * heightFactor);
            //set width
            int charNumber = Math.Max(Math.Max(("Worms left: " + "00").Length,
                ("Worms saved: " + "00" + "/" + "00").Length),header.Length);
            width = (int)(charNumber * 0.8f * currentLabelSize);
        }

        /// <summary>
        /// Internal method to simplify building the text for the display
        /// </summary>
        private void BuildText()
        {
            //remove previous strings
            font.ClearStrings();
            //switch alignment
            labelHAlignment = BitmapFont.Align.Left;
            labelColor = ColorValue.FromColor(Color.White);
            //set up 5pixel offset to text
            int offset = 5;
            int lineOffset = 2;
            //set initially rectangle with offset
            Rectangle rect = new Rectangle(boundingBox.X+offset, boundingBox.Y+offset,
                boundingBox.Width-offset, boundingBox.Height-offset);
            //draw the header
            font.AddString(header, rect, labelHAlignment,
                currentLabelSize, labelColor, true);
            // Extra gap between the header and the worm lines.
            rect.Y += lineOffset;

            //the next ones are the worms lines - one line at a time
            for (int i = 1; i <= 2; i++)
            {
                // rect.Y accumulates: line one sits at header + 2 + size, line two at header + 2 +
                // 2 * size.
                rect.Y += (int)currentLabelSize;
                string linestr = (i == 1) ? "Worms left: " + remainingWorms :
                    "Worms saved: " + savedWorms + "/" + savingGoal;
                font.AddString(linestr, rect, labelHAlignment,
                    currentLabelSize, labelColor,true);
            }
        }

        /// <summary>
        /// This function tells the widget to render all its components.
        /// </summary>
        /// <param name="graphicsDevice"></param>
        /// <param name="batchSprite"></param>
        public override void Draw(Device graphicsDevice, Sprite batchSprite)
        {
            // Hidden boxes draw nothing, but their strings are kept.
            if (visible)
            {
                font.Render(graphicsDevice);
            }
        }

        /// <summary>
        /// Rebuild the whole thign when a device is created
        /// </summary>
        /// <param name="graphicsDevice"></param>
        public override void OnCreateDevice(Device graphicsDevice)
        {
            font.OnCreateDevice(graphicsDevice);
            GenBoundingBox();
        }

        /// <summary>
        /// Rebuild on reset
        /// </summary>
        /// <param name="graphicsDevice"></param>
        public override void OnResetDevice(Device graphicsDevice)
        {
            base.OnResetDevice(graphicsDevice);
            // Text is rebuilt after the base reset.
            BuildText();
        }
    }
}
