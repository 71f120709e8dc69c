using Microsoft.DirectX;

namespace TheWormings
{
    /// <summary>
    /// An entity placed in the game world, with its position and scale.
    /// </summary>
    public class WorldEntity
    {
        protected Vector2 position = Vector2.Empty;
        protected float xScale = 1.0f;
        protected float yScale = 1.0f;

        public Vector2 Position
        {
            get { return position; }
            set { position = value; }
        }

        public float XPosition
        {
            get { return position.X; }
            set { position.X = value; }
        }

        public float YPosition
        {
            get { return position.Y; }
            set { position.Y = value; }
        }

        public float XScale
        {
            get { return xScale; }
            set { xScale = value; }
        }

        public float YScale
        {
            get { return yScale; }
            set { yScale = value; }
        }

        // Scale by XScale and YScale, then translate to the position
        public Matrix Transform
        {
            get
            {
                // Scaling comes before translation under row vectors, so the scale never moves the
                // position. With scale (-1, 1) and position (10, 0), the point (2, 0) maps to (8,
                // 0).
                return Matrix.Scaling(xScale, yScale, 1.0f) *
                       Matrix.Translation(new Vector3(position.X, position.Y, 0.0f));
            }
        }
    }
}
