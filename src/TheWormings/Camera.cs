/*
 * Tracks the view's top-left corner in map coordinates and keeps it inside the map, because every
 * way of changing the position (the Position setter and the three Move methods) ends by calling
 * checkBounds. TransformMatrix and OffsetToCenter derive render offsets from that position, and
 * isVisible lets callers skip objects outside the current view. ScreenSize and MapSize should be
 * set before moving, since the clamping reads both.
 */
using Microsoft.DirectX;
using System.Drawing;

namespace TheWormings
{
    public class Camera
    {
        private Vector2 position=Vector2.Empty;
        private Size screenSize=Size.Empty;
        private Size mapSize=Size.Empty;

        public Vector2 Position
        {
            get { return position; }
            set
            {
                position = value;
                checkBounds();
            }
        }

        public Size ScreenSize
        {
            get { return screenSize; }
            set { screenSize = value; }
        }

        public Size MapSize
        {
            get { return mapSize; }
            set { mapSize = value; }
        }     
        public Vector2 OffsetToCenter
        {
            // Position minus half the screen; with position (800,600) and a 1024x768 screen this
            // gives (288,216).
            get { return new Vector2(position.X-screenSize.Width/2, position.Y-screenSize.Height/2); }
        }
        public Matrix TransformMatrix
        {
            // Negative translation, so the world point at the camera position lands at the screen
            // origin.
            get {return Matrix.Translation(new Vector3(-position.X, -position.Y,0)); }
        }

        //// MOVE THE CAMERA
        
        public void MoveOnXAxis(float translation)
        {
            position.X += translation;
            checkBounds();
        }
        public void MoveOnYAxis(float translation)
        {
            position.Y += translation;
            checkBounds();
        }
        public void Move(Vector2 translationVector2)
        {
            position += translationVector2;
            checkBounds();
        }
        public void checkBounds()
        {
            // The right and bottom clamps run before the clamps to zero, so when the map is
            // smaller than the screen the zero clamps win and the camera sits at 0.
            if (position.X + screenSize.Width > mapSize.Width)
            {
                position.X = mapSize.Width - screenSize.Width;
            }
            if (position.Y + screenSize.Height > mapSize.Height)
            {
                position.Y = mapSize.Height - screenSize.Height;
            }
            if (position.X < 0)
            {
                position.X = 0;
            }
            if (position.Y < 0)
            {
                position.Y = 0;
            } 
        }
        /// <summary>
        /// Inclusive overlap test between the rectangle and the view; a rectangle that only touches
        /// an edge counts as visible.
        /// </summary>
        public bool isVisible(float x, float y, int width, int height)
        {
            if (x + width >= position.X && x <= position.X + screenSize.Width &&
                y + height >= position.Y && y <= position.Y + screenSize.Height) return true;
            return false;
        }
        

    }
    
}
