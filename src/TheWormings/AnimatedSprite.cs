using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;
using Nini.Config;


// AnimatedSprite represent a Sprite with frames
// (i.e. characters of a game, animation and so on)
namespace TheWormings
{
    /// <summary>
    /// Frames are cells laid out row by row in the texture, numColumns to a row; frame n sits at
    /// row n / numColumns and column n % numColumns.
    /// </summary>
    public class AnimatedSprite: StaticSprite
    {
        #region Protected Members

        
        // Width ( or number of pixels ) of a cell containing a single
        // frame
        protected int cellWidth;

        // Height ( or number of pixels )  of a cell containing a single
        // frame
        protected int cellHeight;

        // Current frame being rendered
        protected int currentFrame;

        // Number of frames of a single row
        protected int numColumns;


        // Start and End frames of the animation we want to reproduce
        // ( we should not iterate all the frames but all
        // the frames between startCell and endCell )
        protected int startCell;
        protected int endCell;

        // time passed from last frame update (used to determine if we have
        // some to call Update() )
        protected float lastFrameUpdate;
        // Seconds to wait before switching to next frame
        protected float secondsPerFrame;

        // Should pick up highlighted (red) frame to be drawn
        // stopped worm draw case 
        protected bool highlightedDraw;
        
        #endregion

        #region Accessors
        public int StartCell
        {
            set
            {
                startCell = value;
                // Setting the start also rewinds the current frame, so the animation restarts from
                // its new first frame.
                currentFrame = startCell;
            }
            get { return startCell; }
        }
        public int EndCell
        {
            set { endCell = value; }
            get { return endCell; }
        }
        public float SecondsPerFrame
        {
            set { secondsPerFrame = value; }
            get { return secondsPerFrame; }
        }
        public int CellWidth
        {
            get { return cellWidth; }
        }
        public int CellHeight
        {
            get { return cellHeight; }
        }
        #endregion

        #region Methods
        public AnimatedSprite()
        {
        }
        public AnimatedSprite(int cellHeight, int cellWidth, float secondsPerFrame,int numColumns,int startCell,int endCell)
        {
            this.cellHeight = cellHeight;
            this.cellWidth = cellWidth;
            this.numColumns = numColumns;
            this.secondsPerFrame = secondsPerFrame;
            this.currentFrame = startCell; 
            this.startCell = startCell;
            this.endCell = endCell;
        }

        // update the sprite if the time has come ( as determined by secondsPerFrame )
        public virtual void Update( float elapsedTime )
        {
            lastFrameUpdate += elapsedTime;
            if (lastFrameUpdate >= secondsPerFrame)
            {
                // Counts the whole frame periods that have elapsed, e.g. 0.25 s gathered at 0.1 s
                // per frame gives 2. The frame still moves only one step per call.
                int increments = (int)(lastFrameUpdate / secondsPerFrame);
                if (startCell != endCell)
                {
                    // Reaching endCell wraps back to startCell. A start above the end plays the
                    // cells backwards, and equal cells leave the frame unchanged.
                    currentFrame = (currentFrame == endCell)?startCell:
                        (startCell < endCell)?(currentFrame+1):(currentFrame - 1);
                }
                // Only whole periods are removed, so the remainder carries over and timing does
                // not drift, e.g. 0.25 - 2 * 0.1 leaves 0.05.
                lastFrameUpdate -= increments * secondsPerFrame;
            }
        }
        // Draw the sprite ( exactly the frame as determined by currentFrame )
        // assume the caller called spriteBatch.Begin
        public void Draw(Sprite sprite, Texture texture)
        {
            // Example: with 4 columns, frame 6 is row 1, column 2, so the source rect starts at (2
            // * cellWidth, cellHeight).
            int row = currentFrame / numColumns;
            int column = currentFrame % numColumns;
            // Pick the corrisponding rect ( the frame )
            Rectangle rectToDraw = new Rectangle(column * cellWidth, row * cellHeight,
                                                    cellWidth, cellHeight);
            // White keeps the texture's own colours; the highlighted case tints the frame red.
            this.Draw(sprite, texture, rectToDraw, highlightedDraw?Color.Red:Color.White);
        }
        public override void XFlip()
        {
            // Negating XScale mirrors the sprite about its position, so the position moves by one
            // cell to keep it over the same screen area.
            if (this.XScale > 0) XPosition += cellWidth;
            else XPosition -= cellWidth;
            XScale = -XScale;
            
        }
        #endregion




    }

}
