/*
 * Main window that runs the game as a stack of states held by StatesStackManager; the top state
 * receives input, processing and rendering. Initialize reads Wormings.ini, loads the key map,
 * creates the Direct3D and DirectSound devices, pushes MainScreen and hooks Application.Idle.
 * Frames run there while no window messages are waiting. Each frame a state may pop itself or push
 * a new one, which is fully set up first. Focus loss, device loss and settings changes pause
 * rendering and the timer through reference counts, and device events are forwarded to the stack
 * manager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;

using Nini.Config;

namespace TheWormings
{
    public class Wormings : Form
    {
        #region FIELDS
        //Device specific things
        private GraphicsDevice graphicsDevice = null;
        private Microsoft.DirectX.DirectSound.Device soundDevice = null;

        //Timer
        private HPTimer timer;

        //Manages array of game states
        StatesStackManager stackManager;

        /// <summary>
        /// Kept as a struct field so the flag assignments below change it in place; the counters
        /// back RenderingPaused and TimerPaused as set by Pause.
        /// </summary>
        private struct InternalState
        {
            public bool Initialized;
            public bool DeviceLost;
            public bool FormClosing;
            public bool RenderingPaused;
            public int RenderingPausedCount;
            public int TimerPausedCount;
            public bool TimerPaused;
        }
        private InternalState state = new InternalState();

        private GraphicsSettings newDeviceSettings;

        //array of keys and mouse for controller
        private Keys[] keysMap = null;
        /// <summary>
        /// The last mouse buttons and key seen while focused, used by OnLostFocus to send matching
        /// release events to the current state.
        /// </summary>
        private MouseButtons downMouseButtons = MouseButtons.None;
        private Keys downKeys = Keys.None;

        //Volume in dB
        int relativeMusicVolume;
        int relativeEffectsVolume;
        /// <summary>
        /// musicVolume and effectsVolume hold DirectSound attenuation in hundredths of a decibel,
        /// derived from the relative 0-100 values.
        /// </summary>
        int musicVolume;
        int effectsVolume;
        #endregion

        #region PROPERTIES

        public static IConfigSource Settings
        {
            get
            {
                // Each access opens the file anew, so callers see its current contents on disk,
                // and changes made on one returned source do not appear in another.
                return new IniConfigSource("Wormings.ini");
            }
        }

        public Microsoft.DirectX.DirectSound.Device SoundDevice
        {
            get { return soundDevice; }
        }

        private GameState CurrentState
        {
            get
            {
                return stackManager.Peek();
            }
        }

        //For processing
        private bool AppStillIdle
        {
            get
            {
                NativeMethods.Message msg;
                // With flag 0, PeekMessage only looks for a waiting message without removing it.
                // The idle loop therefore runs until input or another message arrives, then
                // returns so the form can handle it.
                return !NativeMethods.PeekMessage(out msg, IntPtr.Zero, 0, 0, 0);
            }
        }

        public GraphicsSettings NewSettings
        {
            set
            {
                // The clone is applied at the end of the next GameProcessing call rather than
                // immediately, so the device is not reset while a state is still processing.
                newDeviceSettings = value.Clone() as GraphicsSettings;
            }
        }

        public float FPS
        {
            get { return timer.FPS; }
        }

        public GraphicsSettings CurrentSettings
        {
            get
            {
                if (graphicsDevice != null)
                    return graphicsDevice.CurrentSettings;
                else
                    return null;
            }
        }

        public int MusicVolume
        {
            get
            {
                return relativeMusicVolume;
            }
            set
            {
                // Values outside 0 to 100 are ignored. 0 maps to -10000, which is silence;
                // otherwise each step below 100 lowers the volume by 40, so 75 gives -1000 and 1
                // gives -3960.
                if (value <= 100 && value >= 0)
                {
                    if (value == 0)
                        musicVolume = -10000;
                    else
                        musicVolume = -40 * (100 - value);

                    // States pushed later receive musicVolume through InitializeSound in
                    // GameProcessing.
                    stackManager.OnSetMusicVolume(musicVolume);
                    relativeMusicVolume = value;
                }
            }
        }

        public int EffectsVolume
        {
            get
            {
                return relativeEffectsVolume;
            }
            set
            {
                if (value <= 100 && value >= 0)
                {
                    if (value == 0)
                        effectsVolume = -10000;
                    else
                        effectsVolume = -40 * (100 - value);

                    stackManager.OnSetEffectsVolume(effectsVolume);
                    relativeEffectsVolume = value;
                }
            }
        }

        public Size ScreenSize
        {
            get
            {
                // Windowed mode uses the client area; full screen uses the back buffer dimensions.
                if (graphicsDevice.Device.PresentationParameters.Windowed == true)
                    return this.ClientSize;
                else
                    return new Size(graphicsDevice.Device.PresentationParameters.BackBufferWidth,
                                    graphicsDevice.Device.PresentationParameters.BackBufferHeight);
            }
        }

        public Keys[] GameKeysMap
        {
            get {return keysMap;}
        }
        #endregion

        #region PUBLIC METHODS

        public Wormings()
        {
            // The constructor only builds objects and sets window styles; UserPaint, Opaque and
            // AllPaintingInWmPaint stop Windows Forms from erasing or painting the client area,
            // which Direct3D draws.
            stackManager = new StatesStackManager();
            graphicsDevice = new GraphicsDevice();
            timer = new HPTimer();

            // Set the position and size of the form      
            this.Location = new Point(0, 0);

            // Set the style
            this.SetStyle(ControlStyles.UserPaint |
                          ControlStyles.Opaque |
                          ControlStyles.AllPaintingInWmPaint, true);

            // Set default window style
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            //Add closed event
            this.Closed += new EventHandler(this.ClosedGame);
        }

        //Called by Main() to initialize the program
        private void Initialize()
        {
            // Get the config ini file
            IConfigSource source = Settings;
            
            // Settings are read before the form is shown, so the client area is already sized when
            // the device is created from the same width and height.
            string textTitle = source.Configs["WindowParams"].Get("Title");
            int screenWidth = source.Configs["Settings"].GetInt("ScreenWidth");
            int screenHeight = source.Configs["Settings"].GetInt("ScreenHeight");
            bool windowed = source.Configs["Settings"].GetBoolean("Windowed");
            
            string controlConfigIni = source.Configs["ControlsConfig"].Get("ControlsConfigIniPath");
            
            LoadControlConfig(controlConfigIni);

            // Set the size and title
            this.ClientSize = new Size(screenWidth, screenHeight);
            this.Text = textTitle;

            // Show the form
            this.Show();
            
            // Initialize client rect
            graphicsDevice.Initialize(this, windowed, screenWidth, screenHeight);

            // Hook the device events
            graphicsDevice.Device.Disposing += new EventHandler(this.OnDestroyDevice);
            graphicsDevice.Device.DeviceReset += new EventHandler(this.OnResetDevice);
            graphicsDevice.Device.DeviceLost += new EventHandler(this.OnLostDevice);

            // Initialize Direct Sound
            soundDevice = new Microsoft.DirectX.DirectSound.Device();

            relativeMusicVolume = source.Configs["Settings"].GetInt("MusicVolume");
            relativeEffectsVolume = source.Configs["Settings"].GetInt("EffectsVolume");

            // Same conversion as the volume properties, but without their 0-100 range check.
            if (relativeMusicVolume == 0)
                musicVolume = -10000;
            else
                musicVolume = -40 * (100 - relativeMusicVolume);

            if (relativeEffectsVolume == 0)
                effectsVolume = -10000;
            else
                effectsVolume = -40 * (100 - relativeEffectsVolume);

            soundDevice.SetCooperativeLevel(this,
                CooperativeLevel.Priority);
            
            //do not put it before SetCooperativeLevel
            stackManager.Push(new MainScreen(this));
            
            // MainScreen gets the same setup order that GameProcessing gives any new state.
            CurrentState.Initialize();
            CurrentState.InitializeSound(soundDevice, musicVolume, effectsVolume);

            // The device was created before its events were hooked, so the first create and reset
            // are run by hand, now that MainScreen is on the stack to receive them.
            this.OnCreateDevice();
            this.OnResetDevice(this, null);

            // Go into a UI mode
            this.Pause(false, false);

            // Initialized gates the work in OnApplicationIdle; the Pause(false, false) before it
            // leaves both counts at zero and starts the timer.
            state.Initialized = true;

            // Hook the idle event in order to use it to process and render frames
            Application.Idle += this.OnApplicationIdle;
        }

        private void LoadControlConfig(string controlConfigIni)
        {
            // Load the ini file containing the key mapping
            IConfigSource newSource = new IniConfigSource(controlConfigIni);
            string [] keys = newSource.Configs["ControlsConfiguration"].GetKeys();
            
            // The array length is the number of keys in the section, and each ControlMappingIndex
            // value doubles as the array index, so GameKeysMap[(int)ControlMappingIndex.Drill]
            // gives the drill key.
            keysMap = new Keys[keys.Length];
            for (ControlMappingIndex i = ControlMappingIndex.Pause; (int)i < keysMap.Length; i++ ) 
            {
                string configEntry = null;

                switch(i)
                {
                    case ControlMappingIndex.Pause:
                        configEntry = "Pause";
                        break;
                    case ControlMappingIndex.ToggleActionPanel:
                        configEntry = "Show/Hide Action Panel";
                        break;
                    case ControlMappingIndex.ToggleLevelInfo:
                        configEntry = "Show/Hide Level Information";
                        break;
                    case ControlMappingIndex.ToggleMinimap:
                        configEntry = "Show/Hide Minimap";
                        break;
                    case ControlMappingIndex.CameraDown:
                        configEntry = "Move down";
                        break;
                    case ControlMappingIndex.CameraRight:
                        configEntry = "Move right";
                        break;
                    case ControlMappingIndex.CameraLeft:
                        configEntry = "Move left";
                        break;
                    case ControlMappingIndex.CameraUp:
                        configEntry = "Move up";
                        break;
                    case ControlMappingIndex.Blow:
                        configEntry = "Blowtorch";
                        break;
                    case ControlMappingIndex.Drill:
                        configEntry = "Drill";
                        break;
                    case ControlMappingIndex.Stop:
                        configEntry = "Stop";
                        break;
                    case ControlMappingIndex.Bridge:
                        configEntry = "Bridge";
                        break;
                    case ControlMappingIndex.BridgeType:
                        configEntry = "Change slope of the bridge";
                        break;
                    case ControlMappingIndex.Explode:
                        configEntry = "Kamikaze";
                        break;
                    case ControlMappingIndex.Parachute:
                        configEntry = "Parachute";
                        break;
                    case ControlMappingIndex.MusicOnOff:
                        configEntry = "Enable/Disable background music";
                        break;
                }
                // Entries are stored as integers and cast straight to Keys codes.
                keysMap[(int)i] = (Keys)newSource.Configs["ControlsConfiguration"].GetInt(configEntry);
            }
        }

        /// <summary>
        /// Reads the mapping path again from Wormings.ini, then replaces keysMap with a newly built
        /// array.
        /// </summary>
        public void ReloadGameKeyMap()
        {
            // Get the current configuration file
            IConfigSource source = Settings;

            // Get the key mapping file
            string controlConfigIni = source.Configs["ControlsConfig"].Get("ControlsConfigIniPath");
            
            //Load the new Key Map
            LoadControlConfig(controlConfigIni);
        }

        public void StopMusic()
        {
            stackManager.OnStopMusic();
        }       
        #endregion

        #region PRIVATE METHODS
        
        //Take care of closing event
        private void ClosedGame(object sender, EventArgs e)
        {
            // Set first so the idle loop and RenderFrame stop using the device while the states
            // are torn down.
            state.FormClosing = true;
            
            //This calls OnDestroyDevice for all remaining states
            stackManager.ClearStack();

            soundDevice.Dispose();
            
            Application.Exit();
        }
        
        private void OnApplicationIdle(object sender, EventArgs e)
        {
            if (graphicsDevice.Device == null)
                return;

            // Frames run back to back while no message is waiting. When the form is minimized or
            // not yet initialized the loop spins without work, and a lost device is retried here.
            while (AppStillIdle)
            {
                if (!graphicsDevice.Device.Disposed
                    && !state.FormClosing
                    && !state.DeviceLost
                    && (WindowState != FormWindowState.Minimized)
                    && state.Initialized)
                {
                    if (!state.TimerPaused)
                        this.GameProcessing();

                    if (!state.RenderingPaused)
                        this.RenderFrame();
                }
                else if (state.DeviceLost)
                    this.RegainLostDevice();
            }
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);

            // Releases are synthesized for held input so the state does not keep acting on a key
            // or button whose release the form will no longer receive.
            if (downKeys != Keys.None)
                CurrentState.OnKeyUp(new KeyEventArgs(downKeys));

            if (downMouseButtons != MouseButtons.None)
                CurrentState.OnMouseUp(new MouseEventArgs(downMouseButtons, 0, 0, 0, 0));

            // Increments both pause counts; the Pause(false, false) in OnGotFocus takes them back.
            this.Pause(true, true);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);

            this.Pause(false, false);
        }

        //For a new device:
        //1) DELETE anything in the graphic device with flag Pool.DEFAULT
        //(keep in memory anything with pool Pool.MANAGED)
        //2) Instantiate ALL the objects in the graphic device with flag Pool.DEFAULT
        private void OnCreateDevice()
        {
            stackManager.OnCreateDevice(graphicsDevice.Device);
        }

        //OnResetDevice: BRING BACK TO LIFE THINGS 
        private void OnResetDevice(object sender, EventArgs args)
        {
            stackManager.OnResetDevice(graphicsDevice.Device);
        }

        private void OnLostDevice(object sender, EventArgs args)
        {
            stackManager.OnLostDevice();
        }

        private void OnDestroyDevice(object sender, EventArgs args)
        {
            stackManager.OnDestroyDevice();
        }
        
        public void GoBackToMain()
        {
            // Pops until MainScreen is on top; this relies on the MainScreen pushed in Initialize
            // staying at the bottom of the stack.
            while (!(this.CurrentState is MainScreen))
            {
                stackManager.Pop();
            }
        }

        private void GameProcessing()
        {
            if (graphicsDevice.Device == null ||
                graphicsDevice.Device.Disposed)
                return;

            // Update the timer
            if (timer.Stopped == true)
                timer.Start();

            // The timer starts lazily on the first processed frame; ElapsedTime then feeds both
            // processing and rendering.
            timer.Update();

            // Let the state handle the processing
            StackUpdate stackUpdate = CurrentState.OnGameProcessing(timer.ElapsedTime);

            // Popping before pushing lets a state replace itself by setting both fields, or stay
            // underneath by setting only NewState.
            if (stackUpdate.PopCurrentState == true)
            {
                stackManager.Pop();
            }

            if (stackUpdate.NewState != null)
            {
                // A new state gets its data, sound and device resources set up in this order
                // before it is pushed and starts receiving frames and input.
                stackUpdate.NewState.Initialize();
                stackUpdate.NewState.InitializeSound(
                    soundDevice, musicVolume, effectsVolume);
                stackUpdate.NewState.OnCreateDevice(graphicsDevice.Device);
                stackUpdate.NewState.OnResetDevice(graphicsDevice.Device);
                stackManager.Push(stackUpdate.NewState);
            }

            // Finally, apply settings that would have been changed from within
            // the HandleGameProcessing method
            if (newDeviceSettings != null)
            {
                // Settings requested during processing are applied after the stack changes, then
                // cleared so they apply once.
                ChangeGraphicsDeviceSettings(newDeviceSettings);
                newDeviceSettings = null;
            }
        }

        //Mouse and keyboard input event listener
        //these events are sent through the winapi, rather than directx
        //As calls from the windows message loop
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Input goes only to the top state and only while the form has focus.
            if (this.Focused)
            {
                CurrentState.OnMouseClick(e);
                downMouseButtons = e.Button;
            }

            base.OnMouseClick(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (this.Focused)
            {
                CurrentState.OnMouseDoubleClick(e);
                downMouseButtons = e.Button;
            }

            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (this.Focused)
            {
                CurrentState.OnMouseDown(e);
                downMouseButtons = e.Button;
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (this.Focused)
            {
                CurrentState.OnMouseUp(e);
                downMouseButtons = MouseButtons.None;
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.Focused)
            {
                CurrentState.OnMouseMove(e);
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (this.Focused)
            {
                CurrentState.OnMouseWheel(e);
            }

            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (this.Focused)
            {
                CurrentState.OnKeyDown(e);
                // KeyData includes modifier flags; only the last key pressed is remembered, and
                // any key-up clears it.
                downKeys = e.KeyData;
            }

            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (this.Focused)
            {
                CurrentState.OnKeyUp(e);
                downKeys = Keys.None;
            }

            base.OnKeyUp(e);
        }

        //Method that actually renders the frame
        private void RenderFrame()
        {
            //RenderFrame() Needed for when the form is minimized (it sets the device to null)
            if (this.WindowState == FormWindowState.Minimized ||
                graphicsDevice.Device == null ||
                graphicsDevice.Device.Disposed ||
                state.FormClosing)
                return;

            if (state.DeviceLost)
                return;

            // Have the state render
            try
            {
                CurrentState.OnRenderFrame(graphicsDevice.Device, timer.ElapsedTime);
            }
            catch (DeviceLostException)
            {
                // The device has been lost but can be reset at the current time
                System.Threading.Thread.Sleep(50);

                // Pause and the flag are applied once per loss, so the counts rise once and the
                // single Pause(false, false) in RegainLostDevice balances them.
                if (!state.DeviceLost)
                {
                    Pause(true, true);
                    state.DeviceLost = true;
                }
            }
        }

        public void ChangeGraphicsDeviceSettings(GraphicsSettings newSettings)
        {
            // Rendering and the timer are paused around the change and resumed by the matching
            // call at the end.
            Pause(true, true);

            // Full screen drops the border; windowed mode restores a fixed border at the screen
            // origin.
            if (!newSettings.PresentParameters.Windowed)
                this.FormBorderStyle = FormBorderStyle.None;

            else
            {
                this.FormBorderStyle = FormBorderStyle.FixedSingle;
                this.TopMost = false;

                this.Location = new Point(0, 0);
            }

            this.ClientSize = newSettings.WindowSize;

            graphicsDevice.CurrentSettings = newSettings;
            // The stored settings take effect when the device is reset.
            graphicsDevice.Reset();

            this.Pause(false, false);
        }

        private void RegainLostDevice()
        {
            if (state.DeviceLost)
            {
                try
                {
                    // TestCooperativeLevel separates two cases. A device still lost waits 10 ms
                    // and is retried on the next idle pass; a device ready to reset is reset and
                    // unpaused.
                    graphicsDevice.Device.TestCooperativeLevel();
                }
                catch (DeviceLostException)
                {
                    System.Threading.Thread.Sleep(10);
                }
                catch (DeviceNotResetException)
                {
                    graphicsDevice.Reset();

                    state.DeviceLost = false;
                    this.Pause(false, false);
                }
            }
        }

        //Pauses device deletes when 0, paused when >=1
        private void Pause(bool pauseRendering, bool pauseTimer)
        {
            // Pauses are reference counted: each true call adds one, and each false call removes
            // one but never goes below zero. After a focus loss and a device loss both counts are
            // 2, so rendering resumes only after focus returns and the device is regained.
            if (pauseRendering == true)
                state.RenderingPausedCount++;
            else
                state.RenderingPausedCount =
                    Math.Max(0, state.RenderingPausedCount - 1);

            if (pauseTimer == true)
                state.TimerPausedCount++;
            else
                state.TimerPausedCount =
                    Math.Max(0, state.TimerPausedCount - 1);

            state.RenderingPaused = (state.RenderingPausedCount > 0);
            state.TimerPaused = (state.TimerPausedCount > 0);

            // The timer is stopped or started on every call to match the combined count.
            if (state.TimerPaused && timer != null)
                timer.Stop();
            else if (!state.TimerPaused && timer != null)
                timer.Start();
        }

        #endregion

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            using (Wormings wormings = new Wormings())
            {
                // Any exception from setup or the message loop is shown in a message box before
                // the form is disposed.
                try
                {
                    //Init
                    wormings.Initialize();
                    //Enter main processing loop        
                    System.Windows.Forms.Application.Run(wormings);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Errore rilevato: motivo dell'eccezione\n" + e);
                }
            }
        }
    }
}
