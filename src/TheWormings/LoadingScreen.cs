/*
 * Shows an animated "Loading" caption while the game screen for the given level description is
 * built on a background thread. The first OnRenderFrame starts that thread and hands it the
 * device. BuildGameScreen creates and initializes the GameScreen and creates its device resources,
 * and only then sets preloadingIsDone. Meanwhile OnGameProcessing cycles the dots and shifts the
 * text colour at a fixed interval. Once the flag is set, it returns a StackUpdate that pops this
 * state and pushes the built screen.
 */
using System.Drawing;
using Microsoft.DirectX.Direct3D;
using System.Threading;



namespace TheWormings
{
    public class LoadingScreen: GameState
    {
        private Wormings gameForm;
        private BitmapFont font;
        private float textSize;
        private string levelDesc;
        private float lastUpdate;
        private ColorValue currentTextColor = ColorValue.FromColor(Color.Lime);
        /// <summary>
        /// Seconds between caption updates; the dots and the colour change once per interval.
        /// </summary>
        private float shiftColorTime = 0.7f;
        private GameScreen gameScreen;
        private bool preloadingIsDone;
        private readonly string titlePrefix = "Loading";
        /// <summary>
        /// Starts at -1 so the first BuildText call advances it to 0 and shows one dot.
        /// </summary>
        private int numberOfDots=-1;
        private bool hasToBuildGameScreen = true;

        public LoadingScreen(Wormings gameForm,string iniFile)
        {
            this.gameForm = gameForm;
            this.levelDesc = iniFile;
        }
        public override void Initialize()
        {
            Nini.Config.IConfigSource settings = Wormings.Settings;
            settings.ExpandKeyValues();
            string fontFileName = settings.Configs["Resources"].Get("MenuFontFile");
            string fontTextureFileName = settings.Configs["Resources"].Get("MenuFontTexture");
            font = new BitmapFont(fontFileName, fontTextureFileName);
            float minSize = settings.Configs["OptionsScreenFontConfig"].GetFloat("MenuMinSize");
            float mediumSize = settings.Configs["OptionsScreenFontConfig"].GetFloat("MenuMediumSize");
            float maxSize = settings.Configs["OptionsScreenFontConfig"].GetFloat("MenuMaxSize");

           
            Size screen = gameForm.ScreenSize;
            // Only exact widths of 1366 and 1024 pick the max and medium sizes; any other width
            // uses the min size.
            textSize = screen.Width == 1366 ? maxSize : screen.Width == 1024 ? mediumSize : minSize;
            
            BuildText();
        }
        private void BuildText()
        {
            Size screen = gameForm.ScreenSize;
            font.ClearStrings();
            // Cycles through 0, 1 and 2, giving one, two or three dots.
            numberOfDots = (numberOfDots + 1) % 3;
            string text = numberOfDots==0? titlePrefix + "." : numberOfDots == 1? titlePrefix + ".." : titlePrefix + "...";
            // Width is estimated as one textSize per character; "Loading." has 8 characters, so
            // the width is 8 * textSize. The box is centred on screen and is 1.2 times the text
            // size tall.
            float titleWidth = text.Length * textSize;
            font.AddString(text, new RectangleF((screen.Width - titleWidth) / 2, (screen.Height - textSize) / 2, titleWidth, 1.2f * textSize), BitmapFont.Align.Center, textSize, currentTextColor, true);
        }
        private void BuildGameScreen(object graphicsDevice)
        {
            gameScreen = new GameScreen(gameForm, levelDesc);
            gameScreen.Initialize();
            gameScreen.OnCreateDevice((Device)graphicsDevice);
            // Set only after the device resources exist, so the state switch never hands over a
            // half-built screen.
            preloadingIsDone = true;
            gameScreen.Preloaded = true;
        }
        public override void OnCreateDevice(Device graphicsDevice)
        {
            if(font!=null)
            {
                font.OnCreateDevice(graphicsDevice);
            }
        }
        public override void OnDestroyDevice()
        {
            if (font != null)
            {
                font.OnDestroyDevice();
            }
        }
        public override void OnLostDevice()
        {
            if (font != null)
            {
                font.OnLostDevice();
            }
        }
        public override void OnResetDevice(Device graphicsDevice)
        {
            if (font != null)
            {
                font.OnResetDevice(graphicsDevice);
            }
        }
        public override StackUpdate OnGameProcessing(float elapsedTime)
        {
            StackUpdate result = new StackUpdate();
            lastUpdate += elapsedTime;
            if (lastUpdate >= this.shiftColorTime)
            {
                // Consumes whole intervals and keeps the remainder: 1.5 s accumulated with 0.7 s
                // intervals gives 2 increments and leaves 0.1 s. The colour step shrinks as the
                // increments grow; here red rises by 0.25 and blue by 1/6.
                int increments = (int)(lastUpdate / this.shiftColorTime);
                lastUpdate -= increments * this.shiftColorTime;

                this.currentTextColor.Red += 1.0f / (increments*2);
                this.currentTextColor.Blue += 1.0f / (increments*3);
                BuildText();
            }
            // Checks both the screen reference and the flag; until both hold, this state stays on
            // the stack and nothing is pushed.
            if (gameScreen != null && preloadingIsDone)
            {
                result.PopCurrentState = true;
                result.NewState = gameScreen;
            }
            else
            {
                result.PopCurrentState = false;
                result.NewState = null;
            }
            return result;  
        }
        public override void OnRenderFrame(Device graphicsDevice, float elapsedTime)
        {
            if(this.hasToBuildGameScreen)
            {
                // Started on the first rendered frame, where the device is passed in; clearing the
                // flag stops later frames from starting another build.
                Thread buildThread = new Thread(new
                                       ParameterizedThreadStart(BuildGameScreen));
                buildThread.Start(graphicsDevice);
                this.hasToBuildGameScreen = false;
            }
            graphicsDevice.Clear(ClearFlags.Target, Color.Black, 1.0f, 0);
            graphicsDevice.BeginScene();

            font.Render(graphicsDevice);

            graphicsDevice.EndScene();
            graphicsDevice.Present();

        }
    }
}
