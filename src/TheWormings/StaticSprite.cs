/*
 * A sprite placed through the WorldEntity transform and drawn from a source rectangle of a texture
 * about its pivot; flips are done by negating a scale.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;

namespace TheWormings
{
    public class StaticSprite : WorldEntity
    {

        protected Vector3 pivot;
        public Vector3 Pivot
        {
            get { return pivot; }
            set { pivot = value; }
        }


        public StaticSprite()
        {
           
        }
        public void Draw(Sprite spriteBatch, Texture texture, Rectangle srcRect, System.Drawing.Color color)
        {
            // Applies its own transform first, then whatever the batch already holds; the batch
            // keeps the combined transform after the call.
            spriteBatch.Transform = this.Transform * spriteBatch.Transform;
            spriteBatch.Draw(texture, srcRect, pivot, Vector3.Empty, color);

        }
        public virtual void XFlip()
        {
            XScale = -XScale;
        }
        public virtual void YFlip()
        {
            YScale = -YScale;
        }
    }
}
