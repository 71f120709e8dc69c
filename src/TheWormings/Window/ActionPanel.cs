/*
 * A draggable grid of action buttons, with one square per entry of the available-action counts;
 * left-clicking an action that still has uses selects it. Initialize reads the label font and the
 * texture paths from settings. OnCreateDevice then loads the textures and fixes the panel size,
 * and the bounding box and hotspots are filled only after that. Every drag or screen-size change
 * goes through checkDragBounds, which clamps the panel and rebuilds the bounding box, the squares
 * and the count labels, all of which hold absolute screen coordinates.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Nini.Config;


namespace TheWormings
{
    public class ActionPanel : Widget
    {

        /// <summary>
        /// Setting the screen size re-clamps the panel, so shrinking the screen pulls the panel
        /// back inside.
        /// </summary>
        public System.Drawing.Size ScreenSize
        {
            set { 
                this.screenSize = value;
                checkDragBounds();
            }
        }

        private int rowsNumber, columnsNumber;
        private ActionID actualSelection;
        private Size screenSize;

        private int squaresDim;
        /// <summary>
        /// True for each action whose count is above zero; inactive squares ignore clicks and are
        /// tinted red.
        /// </summary>
        private bool[] activeHotspots;

        /// <summary>
        /// Remaining uses per action, indexed by the ActionID value; each count is drawn as the
        /// label of its square.
        /// </summary>
        private int[] avaliableActions;

        // dragging
        private bool dragging;
        private Point dragOffset;
        // ------

        public ActionID ActualSelection
        {
            get { return this.actualSelection; }
            set {
                this.actualSelection = value;
            }
        }
        Color bordersColor = Color.Black;
        float borderThickness = 3;
        float innerBorderThickness = 1;
        Color innerBorderColor = Color.Yellow;
        // textures
        private Texture[] actions;
        private string[] textureFiles;
        
 
        // Constructor
        public ActionPanel(GameState s, int id, Point pos, int columns, int[] avaliableActions,Size screenSize)
        {
            widgetID = id;
            position = pos;
            hotspots = new RectangleF[avaliableActions.Length];
            activeHotspots = new bool[avaliableActions.Length];
            for (int i = 0; i < avaliableActions.Length; ++i)
            {
                if (avaliableActions[i] > 0)
                {
                    activeHotspots[i] = true;
                }
                else
                {
                    activeHotspots[i] = false;
                }
            }
            this.avaliableActions = avaliableActions;
            columnsNumber = columns;
            // Rounds up so a partial last row still gets space: 7 actions in 3 columns give 3
            // rows.
            rowsNumber =(int)Math.Ceiling((double)avaliableActions.Length / columns);
            this.screenSize = screenSize;
            actions = new Texture[avaliableActions.Length];
            textureFiles = new string[avaliableActions.Length];
            // Width and height stay zero and the hotspot rectangles stay empty until
            // OnCreateDevice, so hit tests and drawing depend on the device being created first.
            Initialize();
        }

        #region Input Events

        public override bool OnMouseDown(MouseEventArgs e)
        {
            // A right-click inside the panel starts a drag; dragOffset records where inside the
            // panel it was grabbed, so the panel does not jump to the cursor.
            if (e.Button == MouseButtons.Right && boundingBox.Contains(e.Location))
            {
                dragging = true;
                dragOffset = new Point(e.Location.X - boundingBox.X, e.Location.Y - boundingBox.Y);
                return true;
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Selects the first active square that contains the point; the index is cast to
                // ActionID, so square order must follow the enum values.
                for (int i = 0; i < hotspots.Length; ++i)
                {
                    if (!activeHotspots[i]) continue;
                    if (hotspots[i].Contains(e.Location))
                    {
                        this.actualSelection = (ActionID)i;
                        return true;
                    }
                }
            }

            return false;
        }
        public override bool OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends a drag; returning false leaves the event unconsumed for
            // other handlers.
            dragging = false;
            dragOffset= Point.Empty;
            return false;
        }
        public override bool OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                // The cursor position minus the grab offset keeps the grabbed point under the
                // cursor.
                position = new Point(e.X - dragOffset.X,e.Y - dragOffset.Y);
                checkDragBounds();
                return true;
            }
            return false;
        }
        private void checkDragBounds()
        {
            // Left and top clamps run first, so a panel larger than the screen is finally clamped
            // by the right or bottom rule and ends at a negative coordinate.
            if (this.position.X < 0) position.X = 0;
            if (this.position.Y < 0) position.Y = 0;
            if (position.X + width > screenSize.Width)
                position.X = screenSize.Width - width;
            if (position.Y + height > screenSize.Height)
                position.Y = screenSize.Height - height;
            // The bounding box, the hotspots and the labels are all derived from position, so all
            // three are rebuilt after any clamp.
            GenBoundingBox();

            genHotspots();
            BuildText();
        }
        #endregion

        public override void Initialize()
        {
            Nini.Config.IConfigSource iniFile = Wormings.Settings;
            iniFile.ExpandKeyValues();
            this.currentLabelSize = iniFile.Configs["WidgetsConfig"].GetFloat("ActionPanelLabelSize");
            string fontFileName = iniFile.Configs["WidgetsConfig"].Get("ActionPanelLabelFontFile");
            string fontTextureFileName = iniFile.Configs["WidgetsConfig"].Get("ActionPanelLabelFontTexture");
            this.labelColor = ColorValue.FromColor(System.Drawing.Color.White);
            this.labelHAlignment = BitmapFont.Align.Center;
            font = new BitmapFont(fontFileName, fontTextureFileName);

            // Maps each slot index to its settings key; an index with no matching case keeps a
            // null path.
            for (ActionID i = ActionID.Drill; (int)i < textureFiles.Length; ++i)
            {
                switch (i)
                {
                    case ActionID.Blow:
                        textureFiles[(int)i] = iniFile.Configs["ActionTextures"].Get("Blow");
                        break;

                    case ActionID.Drill:
                        textureFiles[(int)i] = iniFile.Configs["ActionTextures"].Get("Drill");
                        break;

                    case ActionID.Parachute:
                        textureFiles[(int)i] = iniFile.Configs["ActionTextures"].Get("Parachute");
                        break;

                    case ActionID.Stop:
                        textureFiles[(int)i] = iniFile.Configs["ActionTextures"].Get("Stop");
                        break;

                    case ActionID.Bridge:
                        textureFiles[(int)i] = iniFile.Configs["ActionTextures"].Get("Bridge");
                        break;

                    case ActionID.Explode:
                        textureFiles[(int)i] = iniFile.Configs["ActionTextures"].Get("Explode");
                        break;

                    default:
                        break;
                }
            }
        }
        public override void OnCreateDevice(Device graphicsDevice)
        {

            this.font.OnCreateDevice(graphicsDevice);

            for (int i = 0; i < textureFiles.Length; ++i)
            {
                actions[i]=TextureLoader.FromFile(graphicsDevice,textureFiles[i]);
                // Level of detail 0 selects the most detailed mip level.
                actions[i].LevelOfDetail = 0;
            }

            // Each square is 36 pixels, and the border adds its thickness on both sides; 3 columns
            // give 3*2 + 36*3 = 114 pixels of width.
            squaresDim = 36;
            width = (int)(borderThickness * 2 + squaresDim * columnsNumber);
            height = (int)(borderThickness * 2 + squaresDim * rowsNumber);
            GenBoundingBox();
            genHotspots();
        }

        public override void OnDestroyDevice()
        {
            // The base call disposes the font; the textures loaded in OnCreateDevice are disposed
            // here.
            base.OnDestroyDevice();
            for (int i = 0; i < actions.Length; ++i)
            {
                actions[i].Dispose();
            }
            
        } 
        public override void OnResetDevice(Device graphicsDevice)
        {
            base.OnResetDevice(graphicsDevice);
            // The base call resets the font, and the count strings are then added again.
            BuildText();
        }

        private void BuildText()
        {
            // Each count label is a box 1.5 label sizes wide and one label size tall, anchored to
            // the bottom-right corner of its square.
            int labelWidth = (int)(this.currentLabelSize * 1.5f); 
            font.ClearStrings();
            for (int i = 0; i < this.avaliableActions.Length; ++i)
            {
                Rectangle labelBox = new Rectangle((int)hotspots[i].Right -labelWidth,(int)(hotspots[i].Bottom - this.currentLabelSize), labelWidth, (int)this.currentLabelSize);
                font.AddString(this.avaliableActions[i].ToString(), labelBox, this.labelHAlignment,
                               this.currentLabelSize, this.labelColor, true);
            }
        }
        public override void Draw(Device graphicsDevice, Sprite batchSprite)
        {
            if (visible)
            {
                batchSprite.Begin(SpriteFlags.DoNotSaveState);
                for (int i = 0; i < actions.Length; ++i)
                {
                    // Red when no uses remain, white for the selected action, and spring green for
                    // the other available actions.
                    System.Drawing.Color tint = activeHotspots[i]?(i==(int)actualSelection?Color.White:Color.SpringGreen):Color.Red;
                    // An empty source rectangle draws the whole texture, scaled to a square
                    // squaresDim pixels wide at the top-left corner of the hotspot.
                    batchSprite.Draw2D(actions[i], Rectangle.Empty, new SizeF(squaresDim,squaresDim), new PointF(hotspots[i].X,hotspots[i].Y), tint);
                }
                batchSprite.End();

                using (Line line = new Line(graphicsDevice))
                {
                    line.Antialias = false;
                    line.Width = innerBorderThickness;
                    // Inner Borders
                    Vector2[] innerBorders = new Vector2[2];
                    // Inner grid lines separate the rows: rowsNumber - 1 horizontal lines spaced
                    // squaresDim apart, each running from inside the left border to inside the
                    // right one.
                    for (int i = 1; i <= rowsNumber - 1; ++i)
                    {
                        innerBorders[0]=new Vector2(position.X+borderThickness,position.Y+borderThickness+i*squaresDim);
                        innerBorders[1]=new Vector2(position.X-borderThickness+width, position.Y + borderThickness + i * squaresDim);
                        line.Begin();
                        line.Draw(innerBorders, innerBorderColor);
                        line.End();
                    }
                    // The same for columns, using vertical lines.
                    for (int i = 1; i <= columnsNumber - 1; ++i)
                    {
                        innerBorders[0]=new Vector2(position.X + borderThickness + i * squaresDim, position.Y + borderThickness);
                        innerBorders[1]=new Vector2(position.X + borderThickness + i * squaresDim, position.Y-borderThickness+height);
                        line.Begin();
                        line.Draw(innerBorders, innerBorderColor);
                        line.End();
                    }

                    // Real Borders
                    Vector2[] borders = new Vector2[]{
                        new Vector2(this.boundingBox.X+borderThickness,this.boundingBox.Y+borderThickness),
                        new Vector2(this.boundingBox.X+this.boundingBox.Width-borderThickness,this.boundingBox.Y+borderThickness),
                        new Vector2(this.boundingBox.X+this.boundingBox.Width-borderThickness,this.boundingBox.Y+this.boundingBox.Height-borderThickness),
                        new Vector2(this.boundingBox.X+borderThickness,this.boundingBox.Y+this.boundingBox.Height-borderThickness),
                        new Vector2(this.boundingBox.X+borderThickness,this.boundingBox.Y+borderThickness)
                    };
                    // The outer frame is a closed five-point loop whose last point repeats the
                    // first; it is inset by the border thickness and drawn at that thickness.
                    line.Width = borderThickness;
                    line.Begin();
                    line.Draw(borders, bordersColor);
                    line.End();
                }
                // Labels are rendered last so the counts sit on top of the icons and the lines.
                font.Render(graphicsDevice);
            }
        }

        /// <summary>
        /// Lays the squares out row by row: the column is i % columnsNumber, and the row offset
        /// grows by one square each time a new row starts. With 3 columns, i = 4 is column 1 of row
        /// 1, placed at position + border + 36 on both axes.
        /// </summary>
        private void genHotspots()
        {
            float YOffset = 0;
            float XOffset = 0;
            for (int i = 0; i < hotspots.Length; ++i)
            {

                int currCol = i % columnsNumber;
                XOffset = squaresDim * currCol;
                if (i > 0 && currCol == 0)
                {
                    YOffset += squaresDim;
                }
                hotspots[i] = new RectangleF(new PointF(position.X + borderThickness + XOffset, position.Y + borderThickness+ YOffset), new SizeF(squaresDim, squaresDim));
            }
        }

        public void UpdateAvaliableActions(ActionID id, bool increment)
        {
            // Adds or removes one use, floors the count at zero, and then enables or disables the
            // square from the result.
            int incrementValue = increment ? 1 : -1;
            avaliableActions[(int)id] += incrementValue;
            if (avaliableActions[(int)id] < 0)
            {
                avaliableActions[(int)id] = 0;
            }
            if (avaliableActions[(int)id] == 0)
            {
                // Reaching zero clears the current selection, whichever action was selected.
                this.actualSelection = ActionID.Null;
                activeHotspots[(int)id] = false;
            }
            else
            {
                activeHotspots[(int)id] = true;
            }
            // The labels show the counts, so they are rebuilt after every change.
            this.BuildText();
        }




        
    }
}
