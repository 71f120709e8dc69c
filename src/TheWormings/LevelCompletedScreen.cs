/*
 * Shows the end-of-level menu over a background image with looping music; its title depends on
 * whether the level was completed. Wormings.GameProcessing calls Initialize, then InitializeSound,
 * then OnCreateDevice and OnResetDevice before pushing the screen. That order sets backgroundFile
 * and menuLoop before the surface and music code read them. Each frame OnGameProcessing restarts
 * the music if it has stopped and hands any state chosen in HandleMenuSelection to the stack
 * manager.
 */
using Nini.Config;

using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;

namespace TheWormings
{
    public class LevelCompletedScreen : MenuScreen
    {
        string backgroundFile;
        /// <summary>
        /// Looping menu music; it is null until InitializeSound runs, so the volume, stop and
        /// per-frame methods depend on that call having happened first.
        /// </summary>
        SecondaryBuffer menuLoop;

        public LevelCompletedScreen(Wormings w, bool levelCompleted)
        {
            gameForm = w;
            menuLabels = new string[] { "New game", "Back to main menu", "Exit game" };

            title = levelCompleted ? "LEVEL COMPLETED" : "GAME OVER!";

            menuItems = new MenuItem[menuLabels.Length];
        }

        public override void Initialize()
        {
            base.Initialize();

            IConfigSource source = Wormings.Settings;
            source.ExpandKeyValues();

            backgroundFile = source.Configs["Resources"].Get("MenuBackground");
            // Only the image size and format are read here; the pixels are loaded into a device
            // surface in OnResetDevice.
            backgroundInformation = TextureLoader.ImageInformationFromFile(backgroundFile);
        }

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
            IConfigSource source = Wormings.Settings;
            source.ExpandKeyValues();

            string menuMusic = source.Configs["Resources"].Get("MenuMusic");

            BufferDescription descr = new BufferDescription();
            descr.GlobalFocus = false;
            descr.ControlVolume = true;

            // ControlVolume is required for the Volume assignments below and in OnSetMusicVolume;
            // with GlobalFocus off the buffer is silent while another application has focus.
            menuLoop = new SecondaryBuffer(menuMusic, descr, soundDevice);
            menuLoop.Volume = musicVolume;
        }
        
        public override void OnStopMusic()
        {
            if (menuLoop.Status.Playing)
                menuLoop.Stop();
        }

        public override void OnResetDevice(Microsoft.DirectX.Direct3D.Device graphicsDevice)
        {
            base.OnResetDevice(graphicsDevice);

            if (backgroundSurface != null)
                backgroundSurface.Dispose();

            // Pool.Default surfaces do not survive a device reset, so the old surface is released
            // and a new one is created at the image's own size on every reset.
            backgroundSurface = graphicsDevice.CreateOffscreenPlainSurface(
              backgroundInformation.Width,
              backgroundInformation.Height,
              backgroundInformation.Format,
              Pool.Default);

            // Load the background image to all resources using them
            SurfaceLoader.FromFile(backgroundSurface,
                backgroundFile, Filter.None, 0);
        }

        public override StackUpdate OnGameProcessing(float elapsedTime)
        {
            if (!menuLoop.Status.Playing)
                menuLoop.Play(0, BufferPlayFlags.Looping);

            StackUpdate stackUpdate = new StackUpdate();
            // A chosen state replaces this screen, because GameProcessing pops first and then
            // pushes the new one; nextGameState is cleared so the switch happens once.
            stackUpdate.PopCurrentState = (nextGameState != null);
            stackUpdate.NewState = nextGameState;
            nextGameState = null;
            return stackUpdate;
        }

        protected override void HandleMenuSelection()
        {
            string currentLabel = menuItems[highlightedIndex].Label;

            // Branches compare against the exact strings in menuLabels, so renaming a label means
            // changing both places.
            if (currentLabel == "Exit game")
            {
                gameForm.Close();
                return;
            }
            else if (currentLabel == "Back to main menu")
            {
                gameForm.GoBackToMain();
                return;
            }
            else if (currentLabel == "New game")
            {
                menuLoop.Stop();
                nextGameState = new LevelSelectionScreen(gameForm);
                
                return;
            }
        }
    }
}
