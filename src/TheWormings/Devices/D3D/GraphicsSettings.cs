/*
 * Groups the Direct3D create flags, device caps, present parameters and window size, with a Clone
 * that gives the copy its own cloned PresentParameters.
 */
using System;
using System.Drawing;
using Microsoft.DirectX.Direct3D;

namespace TheWormings
{
    public class GraphicsSettings : ICloneable
    {
        public Microsoft.DirectX.Direct3D.CreateFlags CreateFlags;
        public Microsoft.DirectX.Direct3D.Caps Caps;
        public Microsoft.DirectX.Direct3D.PresentParameters PresentParameters;
        public Size WindowSize;

        #region ICloneable Members

        public object Clone()
        {
            GraphicsSettings settings = new GraphicsSettings();
            settings.CreateFlags = this.CreateFlags;           
            settings.Caps = this.Caps;
            // Clone needs PresentParameters to be set; the other fields are assigned directly.
            settings.PresentParameters = (PresentParameters)this.PresentParameters.Clone();
            settings.WindowSize = this.WindowSize;        
            return settings;
        }

        #endregion

        /// <summary>
        /// Caps is left out of the text.
        /// </summary>
        public override string ToString()
        {
            return this.CreateFlags + "\n" +                                
                                this.PresentParameters + "\n" +
                                this.WindowSize + "\n";
        }
    }
}
