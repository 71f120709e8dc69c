using System;
using System.Drawing;
using System.Windows.Forms;

namespace TheWormings
{
    /// <summary>
    /// This class is core of the framework and handles the creating,
    /// resetting, and releasing of Direct3D device based on the presently
    /// selected GraphicsAdapter, create flags, vertex processing, back buffer
    /// format, and depth stencil format.
    /// </summary>
    public class GraphicsDevice
    {    
        private GraphicsSettings currentSettings;
        private Microsoft.DirectX.Direct3D.Device device;
        private Control renderWindow;

        /// <summary>
        /// The Direct3D device.
        /// </summary>
        public Microsoft.DirectX.Direct3D.Device Device { get { return device; } }

        /// <summary>
        /// The current settings assigned to graphics device.
        /// </summary>
        public GraphicsSettings CurrentSettings { 
            // Both directions clone, so callers never share the live settings. A change only takes
            // effect by assigning it back through the setter.
            get { return (GraphicsSettings)currentSettings.Clone(); }
            set { this.currentSettings = (GraphicsSettings)value.Clone(); }
        }

        /// <summary>
        /// Initialize the graphics device for the generic application.
        /// </summary>
        /// <param name="control">Control to associate with the graphics device.</param>
        /// <param name="windowed">Indicates windowed application or not.</param>
        /// <param name="screenWidth">The application client area width.</param>
        /// <param name="screenHeight">The application client area height.</param>
        public void Initialize(Control control, Boolean windowed, int screenWidth, int screenHeight)
        {
            Microsoft.DirectX.Direct3D.Format adapterFormat;

            this.renderWindow = control;
            currentSettings = new GraphicsSettings();
            currentSettings.PresentParameters = new Microsoft.DirectX.Direct3D.PresentParameters();

            // Caps come from adapter 0 as a hardware device, the same adapter and type used to
            // create the device.
            Microsoft.DirectX.Direct3D.Caps caps = Microsoft.DirectX.Direct3D.Manager.GetDeviceCaps(0, Microsoft.DirectX.Direct3D.DeviceType.Hardware);
            currentSettings.Caps = caps;
           
            Microsoft.DirectX.Direct3D.CreateFlags vertexProcessing;
            if (caps.DeviceCaps.SupportsHardwareTransformAndLight)
            {
                vertexProcessing = Microsoft.DirectX.Direct3D.CreateFlags.HardwareVertexProcessing;
            }
            else
            {
                vertexProcessing = Microsoft.DirectX.Direct3D.CreateFlags.SoftwareVertexProcessing;
            }

            //If pure device allowed create the pure device 
            //(doesn't work the currently pure environment settings).
            if (caps.DeviceCaps.SupportsPureDevice && vertexProcessing == Microsoft.DirectX.Direct3D.CreateFlags.HardwareVertexProcessing)
                vertexProcessing |= Microsoft.DirectX.Direct3D.CreateFlags.PureDevice;

            currentSettings.CreateFlags = vertexProcessing;

            // Uses X8R8G8B8 for display and back buffer when the adapter supports it, and falls
            // back to R5G6B5 otherwise.
            if (Microsoft.DirectX.Direct3D.Manager.CheckDeviceType(0, Microsoft.DirectX.Direct3D.DeviceType.Hardware, 
                        Microsoft.DirectX.Direct3D.Format.X8R8G8B8, Microsoft.DirectX.Direct3D.Format.X8R8G8B8, true))
            {
                adapterFormat = Microsoft.DirectX.Direct3D.Format.X8R8G8B8;
            }
            else
            {
                adapterFormat = Microsoft.DirectX.Direct3D.Format.R5G6B5;        
            }

            currentSettings.PresentParameters.BackBufferFormat = adapterFormat;

            currentSettings.PresentParameters.BackBufferCount = 1;

            currentSettings.PresentParameters.BackBufferHeight = screenHeight;
            currentSettings.PresentParameters.BackBufferWidth = screenWidth;
            
            currentSettings.WindowSize = new Size(screenWidth, screenHeight);
            currentSettings.PresentParameters.Windowed = windowed;
            
            // With Discard, back buffer contents are undefined after Present, so each frame must
            // be drawn in full.
            currentSettings.PresentParameters.SwapEffect = Microsoft.DirectX.Direct3D.SwapEffect.Discard;
            
            this.ChangeDeviceSettings(currentSettings);
        }

        /// <summary>
        /// Create a Direct3D device based on the specified configuration settings.
        /// </summary>
        /// <param name="settings">The settings specification used to create the device.</param>
        public void ChangeDeviceSettings(GraphicsSettings settings)
        {
            // The old device is disposed before the new one is created. If creation fails, device
            // stays null.
            if (device != null)
            {
                device.Dispose();
                device = null;
            }

            try
            {            
                device = new Microsoft.DirectX.Direct3D.Device(0, Microsoft.DirectX.Direct3D.DeviceType.Hardware, this.renderWindow.Handle,
                                        settings.CreateFlags, settings.PresentParameters);
            }
            catch (Microsoft.DirectX.DirectXException)
            {
                // Any creation failure is rethrown as a new DirectXException with a fixed message.
                throw new Microsoft.DirectX.DirectXException("Errore nella riconfigurazione del device D3D");
            }
        }

        /// <summary>
        /// Reset the Direct3D device based on the new current configuration settings.
        /// </summary>
        public void Reset()
        {
            if (device != null)
            {
                // Reset takes the back buffer size from WindowSize. To resize, assign settings
                // with the new WindowSize through CurrentSettings, then call Reset. Without a
                // device, Reset does nothing.
                currentSettings.PresentParameters.BackBufferWidth = currentSettings.WindowSize.Width;
                currentSettings.PresentParameters.BackBufferHeight = currentSettings.WindowSize.Height;

                device.Reset(currentSettings.PresentParameters);               
            }
        }       
    }
}
