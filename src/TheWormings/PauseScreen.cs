/*
 * Pause menu drawn over a background image; it can resume play, open options on top of itself,
 * return to the main menu or close the game. Choices set flags that OnGameProcessing turns into a
 * StackUpdate for Wormings.GameProcessing on the next frame.
 */
using Nini.Config;

using Microsoft.DirectX.Direct3D;

namespace TheWormings
{
    public class PauseScreen : MenuScreen
    {
        bool exitPause;
        string backgroundFile;

        public PauseScreen(Wormings w)
        {
            gameForm = w;
            menuLabels = new string[] { "Resume game", "Exit to main menu", "Options", "Exit game" };

            title = "PAUSE"; 
            
            menuItems = new MenuItem[menuLabels.Length];
        }

        public override void OnResetDevice(Device graphicsDevice)
        {
            base.OnResetDevice(graphicsDevice);

            // The Pool.Default surface must be recreated on every device reset; backgroundFile is
            // set in Initialize, which runs before this.
            if (backgroundSurface != null)
                backgroundSurface.Dispose();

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
            StackUpdate stackUpdate = new StackUpdate();
            // Resume pops this screen; Options leaves exitPause false, so the options screen is
            // pushed above the pause screen rather than replacing it.
            stackUpdate.PopCurrentState = exitPause;
            stackUpdate.NewState = nextGameState;
            nextGameState = null;
            return stackUpdate;
        }

        protected override void HandleMenuSelection()
        {
            // Labels are matched as exact strings from menuLabels.
            string currentLabel = menuItems[highlightedIndex].Label;
            
            if (currentLabel == "Exit game")
            {
                gameForm.Close();
                return;
            }
            else if (currentLabel == "Options")
            {
                nextGameState = new OptionsScreen(gameForm, this);
                
                return;
            }
            else if (currentLabel == "Exit to main menu")
            {
                gameForm.GoBackToMain();
                return;
            }
            else if (currentLabel == "Resume game")
            {
                exitPause = true;
                return;
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            IConfigSource source = Wormings.Settings;
            source.ExpandKeyValues();

            backgroundFile = source.Configs["Resources"].Get("MenuBackground");
            // Reads only the image's dimensions and format; OnResetDevice loads the pixels.
            backgroundInformation = TextureLoader.ImageInformationFromFile(backgroundFile);
        }
    }
}
