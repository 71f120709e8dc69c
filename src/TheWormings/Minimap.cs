/*
 * Draws a map thumbnail with a border and a rectangle showing the part of the map the camera sees.
 * It keeps that rectangle in step with the camera both ways: `ActualCameraSize` and
 * `translateView` move it from camera changes, and a left press or drag inside the map recentres
 * it and sends the matching camera position through `SendEvent`. A right-button drag moves the
 * whole widget, kept inside the camera area. The thumbnail size comes from the texture loaded in
 * `OnCreateDevice`, so sizes and hotspots are only valid after the device is created.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace TheWormings
{
    public class Minimap:Widget
    {
        /// <summary>
        /// Top-left of the view rectangle in thumbnail pixels, relative to the thumbnail's top-left
        /// corner.
        /// </summary>
        private Point actualViewPosition = new Point();
        private Size actualViewSize = new Size();
        private Size mapSize;
        private string mapImagePath;
        private Texture mapImage;
        private bool dragging;
        /// <summary>
        /// Offset of the right-button press inside the widget, so the widget keeps the same grip
        /// point while dragged.
        /// </summary>
        private Point dragOffset = Point.Empty;
        private float viewBorderThickness = 1.5f;
        private bool draggingView;
        private Color viewRectangleColor = Color.Yellow;

        /// <summary>
        /// Stays `Size.Empty` until `ActualCameraSize` is first set; that setter uses this to
        /// choose between its two branches.
        /// </summary>
        private Size cameraSize = Size.Empty;
        private Size miniMapSize = Size.Empty;

        private Color bordersColor = Color.Black;
        private float borderThickness = 3f;

        /// <summary>
        /// Neither constructor sets the widget size; it is taken from the texture in
        /// `OnCreateDevice`.
        /// </summary>
        public Minimap(GameState s, int id, Point pos,string mapThumbnailPath, Size mapSize)
        {

            SendEvent = s.OnWidget;
            widgetID = id;
            position = pos;

            //0 is the hotspot for the minimap (dragging the view rectangle)
            hotspots = new RectangleF[1];

            mapImagePath = mapThumbnailPath;

            this.mapSize = mapSize;
        }

        public Minimap(GameState s, int id, Point pos, string mapThumbnailPath, Size mapSize,Color bordersColor, Color viewRectangleColor)
        {
            SendEvent = s.OnWidget;
            widgetID = id;
            position = pos;
            this.bordersColor = bordersColor;
            this.viewRectangleColor = viewRectangleColor;
            //0 is the hotspot for the minimap (dragging the view rectangle)
            hotspots = new RectangleF[1];

            mapImagePath = mapThumbnailPath;

            this.mapSize = mapSize;
        }

        public Size ActualCameraSize
        {
            set
            {
                int newWidth,newHeight;
                float xScale, yScale;
                // On the first set, the view size is the camera size scaled by thumbnail-to-map
                // ratio. With a 2000x1000 map, a 200x100 thumbnail and an 800x600 camera, the view
                // is 80x60.
                if (cameraSize.Equals( Size.Empty))
                {
                    this.cameraSize = value;

                    xScale = (float) miniMapSize.Width / mapSize.Width;
                    yScale = (float) miniMapSize.Height / mapSize.Height;

                    newWidth = cameraSize.Width;
                    newHeight = cameraSize.Height;
                    checkDragBounds();
                }
                else
                {
                    // On later sets, the existing view size is scaled by the new-to-old camera
                    // ratio, so no map size is needed again. Going from 800 to 1024 wide turns 80
                    // into 102.
                    newWidth = actualViewSize.Width;
                    newHeight = actualViewSize.Height;

                    xScale = (float)value.Width / cameraSize.Width;
                    yScale = (float)value.Height / cameraSize.Height;

                    this.cameraSize = value;
                    checkDragBounds();
                }

                actualViewSize = new Size((int) (newWidth * xScale),(int) (newHeight * yScale));
                checkBounds();
                
            }
        }

        public void translateView(float cameraRelativeXTranslate, float cameraRelativeYTranslate)
        {
            float xScale, yScale;

            // The ratio converts camera pixels to thumbnail pixels; 80/800 gives 0.1.
            xScale = (float)actualViewSize.Width / cameraSize.Width;
            yScale = (float)actualViewSize.Height / cameraSize.Height;

            this.pastXTranslate += cameraRelativeXTranslate * xScale;
            this.pastYTranslate += cameraRelativeYTranslate * yScale;

            // Fractions accumulate until a whole pixel is reached. At 0.1, a 25 px camera move
            // adds 2.5; the view moves 2 px and 0.5 is kept for later.
            if (Math.Abs(pastXTranslate) >= 1.0f)
            {
                actualViewPosition.X += (int)pastXTranslate;
                pastXTranslate -= (int)pastXTranslate;
                checkBounds();
            }

            if (Math.Abs(pastYTranslate) >= 1.0f)
            {
                actualViewPosition.Y += (int)pastYTranslate;
                pastYTranslate -= (int)pastYTranslate;
                checkBounds();
            }
        }

        private float pastXTranslate = 0f;
        private float pastYTranslate = 0f;


        private void dragMinimapView(Point newViewCenter)
        {
            // The pointer becomes the centre of the view rectangle, then is clamped inside the
            // thumbnail.
            this.actualViewPosition.X = newViewCenter.X - actualViewSize.Width / 2;
            this.actualViewPosition.Y = newViewCenter.Y - actualViewSize.Height / 2;

            checkBounds();

            float xScale, yScale;
            // Inverse of the camera-to-thumbnail ratio. An 80 px view over an 800 px camera gives
            // 10, so a view at (50,20) sends (500,200).
            xScale = (float) cameraSize.Width / actualViewSize.Width;
            yScale = (float) cameraSize.Height / actualViewSize.Height;

            Point cameraPosition = new Point((int)(actualViewPosition.X * xScale), (int)(actualViewPosition.Y * yScale));
            SendEvent(widgetID, cameraPosition);

        }
        private void checkBounds()
        {
            // Upper limits are applied before lower ones. A view larger than the thumbnail
            // therefore ends at 0 on that axis.
            if (actualViewPosition.X + actualViewSize.Width > miniMapSize.Width)
            {
                actualViewPosition.X = miniMapSize.Width - actualViewSize.Width;
            }
            if (actualViewPosition.Y + actualViewSize.Height > miniMapSize.Height)
            {
                actualViewPosition.Y = miniMapSize.Height - actualViewSize.Height;
            }
            if (actualViewPosition.X < 0)
            {
                actualViewPosition.X = 0;
            }
            if (actualViewPosition.Y < 0)
            {
                actualViewPosition.Y = 0;
            }
        }
        public override bool OnMouseDown(MouseEventArgs e)
        {

            if (e.Button == MouseButtons.Right)
            {

                if (boundingBox.Contains(e.Location))
                {
                    dragging = true;
                    // Right button: drag the whole widget from inside its bounding box.
                    dragOffset = new Point(e.Location.X - boundingBox.X, e.Location.Y - boundingBox.Y);
                    return true;
                }

            }

            if (e.Button == MouseButtons.Left)
            {
                //drag the minimap view (the system also must send the actualViewPosition
                //translating this actualViewPosition coordinates two camera coordinates
                if (hotspots[0].Contains(e.Location))
                {
                    draggingView = true;

                    // The pointer is converted to thumbnail-relative pixels by subtracting the
                    // hotspot origin, which lies inside the border.
                    Point actualViewMousePosition = new Point((int)(e.X - hotspots[0].X), (int)(e.Y - hotspots[0].Y));
                    dragMinimapView(actualViewMousePosition);

                    return true;

                }
            }


            return false;
        }

        public override bool OnMouseUp(MouseEventArgs e)
        {

            // Every release ends both kinds of drag. It returns false so other widgets still see
            // the release.
            dragging = false;
            dragOffset = Point.Empty;
            draggingView = false;

            return false;
        }

        public override bool OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                // The widget follows the pointer minus the grip offset, then `checkDragBounds`
                // keeps it on screen and moves its hit areas.
                position = new Point(e.X - dragOffset.X, e.Y - dragOffset.Y);

                checkDragBounds();
                return true;
            }
            if (draggingView)
            {
                Point actualViewMousePosition = new Point((int)(e.X - hotspots[0].X), (int)(e.Y - hotspots[0].Y));
                dragMinimapView(actualViewMousePosition);

                return true;

            }
            return false;
        }


        /// <summary>
        /// Keeps the widget inside the camera area. The bounding box and hotspot are rebuilt
        /// because both depend on `position`.
        /// </summary>
        private void checkDragBounds()
        {
            if (position.X < 0)
            {
                position.X = 0;
            }
            if (position.Y < 0)
            {
                position.Y = 0;
            }
            if (position.X + width > cameraSize.Width)
            {
                position.X = cameraSize.Width - width;
            }
            if (position.Y + height > cameraSize.Height)
            {
                position.Y = cameraSize.Height - height;
            }

            GenBoundingBox();
            genHotspots();
        }
        public override void OnCreateDevice(Microsoft.DirectX.Direct3D.Device graphicsDevice)
        {
            mapImage = TextureLoader.FromFile(graphicsDevice, mapImagePath);
            
            // Level 0 is the full-size image, so `miniMapSize` is the loaded thumbnail's real
            // pixel size.
            mapImage.LevelOfDetail = 0;
            SurfaceDescription descr = mapImage.GetLevelDescription(0);

            miniMapSize.Width = descr.Width;
            miniMapSize.Height = descr.Height;
           
            // The border is added on both sides: a 200x100 thumbnail with a 3 px border gives a
            // 206x106 widget.
            width = (int)(descr.Width + borderThickness * 2);           
            height = (int)(descr.Height + borderThickness * 2);
           
            GenBoundingBox();
            genHotspots();

        }
        public override void OnDestroyDevice()
        {
            if (mapImage != null)
            {
                mapImage.Dispose();
            }
        }

        public override void Draw(Device graphicsDevice, Sprite batchSprite)
        {
            if (visible)
            {

                // A new `Line` is created and disposed on each draw.
                using (Line line = new Line(graphicsDevice))
                {

                    batchSprite.Begin(SpriteFlags.AlphaBlend);

                    batchSprite.Draw2D(mapImage, Rectangle.Empty, new SizeF(miniMapSize.Width, miniMapSize.Height  ),
                        new PointF(position.X + borderThickness,position.Y + borderThickness), Color.White);
                    batchSprite.End();

                    line.Antialias = false;

                    // Five points close the rectangle by repeating the first corner. Pass 0 draws
                    // the widget border; pass 1 draws the view rectangle, offset from the hotspot
                    // origin.
                    Vector2[] lines = new Vector2[5];

                    for (int i = 0; i < 2; i++)
                    {
                        Color lineColor;

                        switch (i)
                        {
                            case 0:
                                lines[0] = new Vector2(boundingBox.X + borderThickness,boundingBox.Y + borderThickness);
                                lines[1] = new Vector2(boundingBox.X + boundingBox.Width - borderThickness, boundingBox.Y + borderThickness);
                                lines[2] = new Vector2(boundingBox.X + boundingBox.Width - borderThickness,boundingBox.Y + boundingBox.Height - borderThickness);
                                lines[3] = new Vector2(boundingBox.X + borderThickness, boundingBox.Y + boundingBox.Height - borderThickness);
                                lines[4] = new Vector2(boundingBox.X + borderThickness, boundingBox.Y + borderThickness);
                                break;
                            case 1:
                                lines[0] = new Vector2(hotspots[0].X + actualViewPosition.X + viewBorderThickness, hotspots[0].Y + actualViewPosition.Y + viewBorderThickness);
                                lines[1] = new Vector2(hotspots[0].X + actualViewPosition.X + actualViewSize.Width - viewBorderThickness,hotspots[0].Y + actualViewPosition.Y + viewBorderThickness);
                                lines[2] = new Vector2(hotspots[0].X + actualViewPosition.X + actualViewSize.Width - viewBorderThickness, hotspots[0].Y + actualViewPosition.Y + actualViewSize.Height - viewBorderThickness);
                                lines[3] = new Vector2(hotspots[0].X + actualViewPosition.X + viewBorderThickness, actualViewPosition.Y + hotspots[0].Y + actualViewSize.Height - viewBorderThickness);
                                lines[4] = new Vector2(hotspots[0].X + actualViewPosition.X + viewBorderThickness, hotspots[0].Y + actualViewPosition.Y + viewBorderThickness);
                                break;
                        }

                        line.Width = i == 0 ? borderThickness : viewBorderThickness;
                        lineColor = i == 0 ? bordersColor : viewRectangleColor;

                        line.Begin();
                        line.Draw(lines, lineColor);
                        line.End();

                    }

                }

            }
        }

        private void genHotspots()
        {
            // The single hotspot is the thumbnail area inside the border; view coordinates are
            // measured from its corner.
            hotspots[0] = new RectangleF(new PointF(position.X + borderThickness,position.Y + borderThickness), new SizeF(width - borderThickness * 2, height - borderThickness * 2));
        }
    }
}
