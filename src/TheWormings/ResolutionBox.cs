/*
 * A resolution picker: a centred label between a left and a right arrow. Clicking an arrow or
 * pressing Left/Right steps through a fixed resolution list with wrap-around and sends the chosen
 * `Size` through `SendEvent`. `currentIndex` selects both the label and the size. The
 * selected/pressed flags only change how the arrows are drawn. Hotspots and label layout depend on
 * the bounding box, so they are rebuilt in `UpdateXYSize` and on device reset.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Nini.Config;

namespace TheWormings
{
    public class ResolutionBox:Widget
    {

        public ResolutionBox(GameState s, int id, Point pos, int width, int height,Size currentSize)
        {
            SendEvent = s.OnWidget;
            position = pos;
            this.height = height;
            this.width = width;
            widgetID = id;
            hotspots = new RectangleF[2];
            // A width of 1366 selects the last list entry, 1024 selects index 1, and any other
            // width selects index 0.
            this.currentIndex = currentSize.Width == 1366 ? resolutionLabels.Length - 1 : (currentSize.Width == 1024 ? 1 : 0);
            label = resolutionLabels[currentIndex];
            GenBoundingBox();
            genHotspots();
            Initialize();
        }

        /// <summary>
        /// Sets no position or size; `UpdateXYSize` is the method here that rebuilds text and
        /// hotspots once a size is given.
        /// </summary>
        public ResolutionBox(GameState s, int id,Size currentSize)
        {
            SendEvent = s.OnWidget;
            this.currentIndex = currentSize.Width == 1366 ? resolutionLabels.Length - 1 : (currentSize.Width == 1024 ? 1 : 0);     
            label = resolutionLabels[currentIndex];
            widgetID = id;
            hotspots = new RectangleF[2];
            Initialize();
        }

        public Texture NormalArrowTexture
        {
            set { this.normalArrowTexture = value; }
        }
        public Texture SelectedArrowTexture
        {
            set { this.selectedArrowTexture = value; }
        }

        private Texture normalArrowTexture,selectedArrowTexture;
        private readonly SizeF arrowSize = new SizeF(32,32);
        private bool leftArrowIsSelected,rightArrowIsSelected;
        private bool leftArrowIsPressed,rightArrowIsPressed;
        /// <summary>
        /// `resolutionLabels` and `resolutions` are parallel arrays and must keep the same length
        /// and order.
        /// </summary>
        private readonly string[] resolutionLabels = { "800x600", "1024x768" };
        private readonly Size[] resolutions = { new Size(800, 600), new Size(1024, 768) };
        private int currentIndex;

        public override bool OnMouseDown(MouseEventArgs e)
        {
            if (boundingBox.Contains(e.Location))
            {
                // Pressing inside the box marks only the arrow under the pointer as selected and
                // pressed.
                leftArrowIsSelected = leftArrowIsPressed = hotspots[0].Contains(e.Location);
                rightArrowIsSelected = rightArrowIsPressed = hotspots[1].Contains(e.Location);
                if (leftArrowIsPressed || rightArrowIsPressed)
                {
                    int increment = rightArrowIsPressed ? 1 : -1;
                    // In C#, % keeps the sign, so stepping left from 0 gives -1, which is then
                    // wrapped to the last index.
                    currentIndex = (currentIndex + increment) % resolutionLabels.Length;
                    if (currentIndex < 0)
                    {
                        currentIndex = resolutionLabels.Length - 1;
                    }
                    label = resolutionLabels[currentIndex];
                    SendEvent(widgetID, resolutions[currentIndex]);
                }

                // Any press inside the box is consumed, even between the arrows.
                return true;
            }
            return false;
        }

        public override bool OnMouseUp(MouseEventArgs e)
        {
            leftArrowIsPressed = rightArrowIsPressed = false;
            // Releasing clears the pressed look but keeps the hover highlight for an arrow still
            // under the pointer.
            leftArrowIsSelected = hotspots[0].Contains(e.Location);
            rightArrowIsSelected = hotspots[1].Contains(e.Location);
            return false;
        }

        public override bool OnMouseMove(MouseEventArgs e)
        {
            if (boundingBox.Contains(e.Location))
            {
                leftArrowIsSelected = hotspots[0].Contains(e.Location);
                rightArrowIsSelected = hotspots[1].Contains(e.Location);
                return true;
            }

            leftArrowIsSelected = rightArrowIsSelected = false;
            return false;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Arrow keys act as arrow clicks, including the pressed look until `OnKeyUp`. The
            // method still returns false.
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
            {
                int increment = (e.KeyCode == Keys.Right) ? 1 : -1;
                currentIndex = (currentIndex + increment) % resolutionLabels.Length;
                if (currentIndex < 0)
                {
                    currentIndex = resolutionLabels.Length - 1;
                }
                label = resolutionLabels[currentIndex];
                SendEvent(widgetID, resolutions[currentIndex]);

                if (increment == 1)
                {
                    rightArrowIsSelected = rightArrowIsPressed = true;
                }
                else
                {
                    leftArrowIsSelected = leftArrowIsPressed = true;
                }

            }
            return false;
        }

        public override bool OnKeyUp(KeyEventArgs e)
        {
            leftArrowIsPressed = rightArrowIsPressed = false;
            // The cursor is read in screen coordinates and mapped into the first open form's
            // client space to test hover after a key release.
            Point cursor = Application.OpenForms[0].PointToClient(Cursor.Position);
            leftArrowIsSelected = hotspots[0].Contains(cursor);
            rightArrowIsSelected = hotspots[1].Contains(cursor);
            return false;
        }

        public override void Initialize()
        {

            IConfigSource settingsSource = Wormings.Settings;

            // Expands references inside key values before the font settings are read.
            settingsSource.ExpandKeyValues();

            labelHAlignment = BitmapFont.Align.Center;
            labelColor = ColorValue.FromColor(Color.OrangeRed);

            labelMinSize = settingsSource.Configs["WidgetsConfig"].GetFloat("ResolutionBoxLabelMinSize");
            labelMediumSize = settingsSource.Configs["WidgetsConfig"].GetFloat("ResolutionBoxLabelMediumSize");
            labelMaxSize = settingsSource.Configs["WidgetsConfig"].GetFloat("ResolutionBoxLabelMaxSize");
            string labelFontPath = settingsSource.Configs["WidgetsConfig"].Get("ResolutionBoxLabelFontFile");
            string labelFontTexture = settingsSource.Configs["WidgetsConfig"].Get("ResolutionBoxLabelFontTexture");
            font = new BitmapFont(labelFontPath, labelFontTexture);
        }

        public override void Draw(Device graphicsDevice, Sprite batchSprite)
        {

            batchSprite.Begin(SpriteFlags.AlphaBlend);
            
            // Both arrows use the same texture; the left one is rotated by pi around its centre to
            // point the other way.
            for (int i = 0; i < 2; i++)
            {

                Texture currentArrow;
                PointF arrowPosition, center;
                Color arrowColor;
                float rotation;
                if(i == 0)
                {
                    arrowPosition = new PointF(boundingBox.X + arrowSize.Width, boundingBox.Y + (boundingBox.Height / 2));
                    rotation = (float) Math.PI;
                    // Pressed arrows are tinted green-yellow; the selected texture is used while
                    // hovered.
                    arrowColor = leftArrowIsPressed? Color.GreenYellow : Color.White;
                    currentArrow = !leftArrowIsSelected ? normalArrowTexture : selectedArrowTexture;
                }
                else
                {
                    arrowPosition = new PointF(boundingBox.X + boundingBox.Width - arrowSize.Width, boundingBox.Y + (boundingBox.Height / 2));
                    rotation = 0;
                    arrowColor = rightArrowIsPressed ? Color.GreenYellow : Color.White;
                    currentArrow = !rightArrowIsSelected ? normalArrowTexture : selectedArrowTexture;
                }
                center = new PointF(arrowSize.Width / 2, arrowSize.Height / 2);
                batchSprite.Draw2D(currentArrow, Rectangle.Empty, arrowSize, center, rotation,
                                   arrowPosition, arrowColor);
            }

            batchSprite.End();
            font.Render(graphicsDevice);
        }
        public override void UpdateXYSize(Point pos, int newWidth, int newHeight)
        {
            base.UpdateXYSize(pos, newWidth, newHeight);
            BuildText();
            genHotspots();
            Point cursor = Application.OpenForms[0].PointToClient(Cursor.Position);
            leftArrowIsSelected = hotspots[0].Contains(cursor);
            rightArrowIsSelected = hotspots[1].Contains(cursor);
            leftArrowIsPressed = rightArrowIsPressed = false;
        }
        public override void OnResetDevice(Device graphicsDevice)
        {
            base.OnResetDevice(graphicsDevice);
            BuildText();
        }
        private void BuildText()
        {
            font.ClearStrings();
            // The text starts half an arrow in from the left hotspot's right edge and ends at the
            // right hotspot. For a box at X 100 and width 300, that is 132 to 361, a width of 229.
            int charsXOffset = (int)(hotspots[0].X + hotspots[0].Width - arrowSize.Width * 0.5f);
            int charsWidthRange = (int) hotspots[1].X - charsXOffset;

            // The label is raised 5 px above the box top.
            int charsYOffset = 5;

            font.AddString(label, new Rectangle(charsXOffset, boundingBox.Y - charsYOffset, charsWidthRange, (int)currentLabelSize),
                labelHAlignment, currentLabelSize, labelColor, true);           
        }

        private void genHotspots()
        {
            // Each hotspot is 1.5 arrows wide and 1.2 arrows tall, centred vertically. The right
            // one starts 1.2 arrow widths from the right edge, so it reaches 0.3 arrow widths past
            // it.
            hotspots[0] = new RectangleF(boundingBox.X, boundingBox.Y + boundingBox.Height / 2 - arrowSize.Height * 0.6f, arrowSize.Width * 1.5f, arrowSize.Height * 1.2f);
            hotspots[1] = new RectangleF(boundingBox.X + boundingBox.Width - arrowSize.Width * 1.2f, boundingBox.Y + boundingBox.Height / 2 - arrowSize.Height * 0.6f, arrowSize.Width * 1.5f, arrowSize.Height * 1.2f);
        }
    }
}
