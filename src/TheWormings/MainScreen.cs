/*
 * MainScreen is the title menu: it loads a background image and looping music from the "Resources"
 * section of the shared settings, restarts the music whenever a processing step finds it stopped,
 * and returns the screen chosen in the menu through a StackUpdate. Initialize must run before
 * OnResetDevice, because the surface is sized from the image information it reads. InitializeSound
 * must run before any music call, because menuLoop is created there.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using Nini.Config;

namespace TheWormings
{
    /// <summary>
    /// This menu appears when the game begins. It contains three entries:
    /// New Game, Options, and Exit Game.
    /// </summary>
    public class MainScreen : MenuScreen
    {
        #region Fields

        /// <summary>
        /// The image path read in Initialize, kept so OnResetDevice can reload the surface after
        /// every reset.
        /// </summary>
        String backgroundFile;
        /// <summary>
        /// Created in InitializeSound and disposed in FreeAudioRes.
        /// </summary>
        SecondaryBuffer menuLoop;

        #endregion

        #region Public Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        public MainScreen(Wormings w)
        {
            gameForm = w;

            // Create our menu entries.
            menuLabels = new string[]
                {
                    "New game",
                    "Options",
                    "Exit game"
                };

            title = "THE WORMINGS";

            // One slot per label. HandleMenuSelection switches on each item's Label text, so these
            // strings must match its case labels exactly.
            menuItems = new MenuItem[menuLabels.Length];
        }

        #endregion

        #region Overrides

        public override void Initialize()
        {
            base.Initialize();

            // Load custom graphics
            IConfigSource config = Wormings.Settings;
            // Expands references between keys before the path is read, so a value built from other
            // keys resolves to a full path.
            config.ExpandKeyValues();
            backgroundFile = config.Configs["Resources"].Get("MenuBackground");
            backgroundInformation = TextureLoader.ImageInformationFromFile(backgroundFile);

        }

        /// <summary>
        /// Stop the music loop
        /// </summary>
        public override void OnStopMusic()
        {
            if (menuLoop.Status.Playing) menuLoop.Stop();
        }

        /// <summary>
        /// Set music volume.
        /// </summary>
        /// <param name="newVolume"></param>
        public override void OnSetMusicVolume(int newVolume)
        {
            menuLoop.Volume = newVolume;
        }

        public override void FreeAudioRes()
        {
            menuLoop.Dispose();
        }

        public override void InitializeSound(Microsoft.DirectX.DirectSound.Device soundDevice, int musicVolume, int effectsVolume)
        {
            IConfigSource config = Wormings.Settings;
            config.ExpandKeyValues();
            String filename = config.Configs["Resources"].Get("MenuMusic");

            BufferDescription desc = new BufferDescription();
            desc.GlobalFocus = false;
            desc.ControlVolume = true; // for volume controls
            menuLoop = new SecondaryBuffer(filename, desc, soundDevice);
            menuLoop.Volume = musicVolume;
        }

        public override void OnResetDevice(Microsoft.DirectX.Direct3D.Device graphicsDevice)
        {
            base.OnResetDevice(graphicsDevice);

            // Pool.Default surfaces do not survive a device reset, so the old surface is released
            // and a new one is created on each reset.
            if (backgroundSurface != null) backgroundSurface.Dispose();
            backgroundSurface = graphicsDevice.CreateOffscreenPlainSurface(
                backgroundInformation.Width,
                backgroundInformation.Height,
                backgroundInformation.Format,
                Pool.Default);
            // The surface has the image's own size and format, so the pixels are copied without
            // filtering.
            SurfaceLoader.FromFile(backgroundSurface, backgroundFile, Filter.None, 0);
        }

        /// <summary>
        /// Play the menu loop.
        /// </summary>
        public override StackUpdate OnGameProcessing(float elapsedTime)
        {
            // The status check keeps the loop from restarting at its beginning on every frame.
            if (!menuLoop.Status.Playing)
            {
                menuLoop.Play(0, BufferPlayFlags.Looping);
            }

            StackUpdate stackData = new StackUpdate();
            // The menu stays on the stack beneath any new screen.
            stackData.PopCurrentState = false;
            stackData.NewState = nextGameState;
            // Cleared so that a chosen screen is handed back only once, not on every later frame.
            nextGameState = null;


            return stackData;
        }

        /// <summary>
        /// Handler for when the user has chosen a menu entry.
        /// </summary>
        protected override void HandleMenuSelection()
        {
            switch (menuItems[highlightedIndex].Label)
            {
                case "Exit game":
                    gameForm.Close();
                    break;

                case "Options":
                    nextGameState = new OptionsScreen(gameForm, this);
                    break;
                case "New game":
                    // Only this entry stops the music; Options leaves it playing.
                    menuLoop.Stop();
                    nextGameState = new LevelSelectionScreen(gameForm);
                    break;
            }
        }

        #endregion

    }
}
