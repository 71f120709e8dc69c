using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Nini.Config;
using Microsoft.DirectX.Direct3D;

namespace TheWormings
{
	/// <summary>
	/// Game state that is responsible for the creation of the new updated 
	/// LoadingScreen, not the first one
	/// </summary>
	public class LevelSelectionScreen : GameState
	{
		/// <summary>
		/// The title sits at one sixteenth of the screen height: 768 / 16 = 48.
		/// </summary>
		private const int TITLE_DISTANCE_FACTOR = 16;
		
		private enum WidgetID
		{
			LevelListId
		}

		/// <summary>
		/// The game window
		/// </summary>
		private Wormings gameForm;

		// Wormings.ini retrieved info
		/// <summary>
		/// Font for the title
		/// </summary>
		private BitmapFont titleFont;
		/// <summary>
		/// Background image filename
		/// </summary>
		private string backgroundFile;
		/// <summary>
		/// Used to draw the background image
		/// </summary>
		private Surface backgroundSurface;
		/// <summary>
		/// Background image information
		/// </summary>
		private ImageInformation backgroundInformation;

		private float titleMinSize;
		private float titleMaxSize;
		private float titleMediumSize;
		private float menuMinSize;
		private float menuMaxSize;
		private float menuMediumSize;

		/// <summary>
		/// Y coordinate for the menu labels
		/// </summary>
		private float menuY;
		/// <summary>
		/// Font used for the option menu
		/// </summary>
		private BitmapFont menuFont;
		/// <summary>
		/// Used in the level selection screen to draw sprites
		/// </summary>
		private Sprite spriteBatch = null;
		
		/// <summary>
		/// Lists the available levels
		/// </summary>
		private LevelListBox levelList;
		/// <summary>
		/// Contains the description and legend for the selected level
		/// </summary>
		private LevelDescriptionBox descriptionBox;
		/// <summary>
		/// Levels files.
		/// </summary>
		private string[] levelDescPaths;
		/// <summary>
		/// The new game state to instantiate
		/// </summary>
		private GameState nextGameState;

		// Query strings
		private readonly string title = "LEVEL SELECTION";
		// Color values
		private readonly ColorValue menuPlayColor = ColorValue.FromColor(Color.Red);
		private readonly ColorValue menuCancelColor = ColorValue.FromColor(Color.Orange);
		private readonly ColorValue titleColor = ColorValue.FromColor(Color.PaleGreen);
		private readonly ColorValue highlightColor = ColorValue.FromColor(Color.Yellow);

		private readonly string[] menuLabels = {"Play", "Back"};

		// Coordinates
		/// <summary>
		/// Bounding boxes for the menu labels
		/// </summary>
		private RectangleF[] menuBoundingBoxes = new RectangleF[2];
		/// <summary>
		/// true iff the play option is highlighted
		/// </summary>
		private bool playHighlight = true;
		
		/// <summary>
		/// Build a new LevelSelectionScreen instance base on the parent window size
		/// </summary>
		public LevelSelectionScreen(Wormings w)
		{
			this.gameForm = w;
		}

		/// <summary>
		/// Message handling method for the OnCreateDevice message
		/// </summary>
		public override void OnCreateDevice(Device graphicsDevice)
		{
			// The list and description box are created in Initialize, so Initialize must run
			// before this.
			levelList.OnCreateDevice(graphicsDevice);
			descriptionBox.OnCreateDevice(graphicsDevice);
			titleFont.OnCreateDevice(graphicsDevice);
			menuFont.OnCreateDevice(graphicsDevice);
			spriteBatch = new Sprite(graphicsDevice);
		}

		/// <summary>
		/// Message handling method for the OnDestroyDevice message
		/// </summary>
		public override void OnDestroyDevice()
		{
			if(titleFont != null) titleFont.OnDestroyDevice();
			if(menuFont != null) menuFont.OnDestroyDevice();
			levelList.OnDestroyDevice();
			descriptionBox.OnDestroyDevice();
			if(spriteBatch != null) spriteBatch.Dispose();
		}

		/// <summary>
		/// Message handling method for the OnResetDevice message
		/// </summary>
		public override void OnResetDevice(Device graphicsDevice)
		{
			// The background lives in Pool.Default, so it is recreated on every reset and released
			// in OnLostDevice.
			if(backgroundSurface != null) backgroundSurface.Dispose();

			// Load the background image into an offscreen surface
			backgroundSurface = graphicsDevice.CreateOffscreenPlainSurface(
				backgroundInformation.Width, backgroundInformation.Height,
				backgroundInformation.Format, Pool.Default);
			SurfaceLoader.FromFile(backgroundSurface, backgroundFile, Filter.None, 0);

			if(titleFont != null) titleFont.OnResetDevice(graphicsDevice);
			if(menuFont != null) menuFont.OnResetDevice(graphicsDevice);

			BuildTitle();
			BuildMenu();
			levelList.OnResetDevice(graphicsDevice);
			descriptionBox.OnResetDevice(graphicsDevice);

			if(spriteBatch != null) spriteBatch.OnResetDevice();
		}

		/// <summary>
		/// Builds the title given the current window size
		/// </summary>
		private void BuildTitle()
		{
			titleFont.ClearStrings();
			Size windowSize = gameForm.ScreenSize;

			// Sizes are picked by exact screen width: 1366 uses the max size, 1024 the medium one,
			// and any other width the min.
			float titleSize = windowSize.Width == 1366 ? titleMaxSize :
				windowSize.Width == 1024 ? titleMediumSize : titleMinSize;

			int lineSpacing = 20;

			// Width is estimated as one title size per character: 15 characters at 40 gives 600,
			// centered at (1024 - 600) / 2 = 212.
			int fontWidth = (int)(title.Length * titleSize);
			titleFont.AddString(title, new RectangleF((windowSize.Width - fontWidth)/2, windowSize.Height/TITLE_DISTANCE_FACTOR,
				fontWidth, titleSize + lineSpacing), BitmapFont.Align.Center, titleSize, titleColor, true);
			
		}

		/// <summary>
		/// Builds the "Play" - "Back" bouding boxes and coordinates
		/// </summary>
		private void BuildMenu()
		{
			Size windowSize = gameForm.ScreenSize;
			float menuSize = windowSize.Width == 1366 ? menuMaxSize :
				windowSize.Width == 1024 ? menuMediumSize : menuMinSize;
			menuFont.ClearStrings();

			// Creates the bounding boxes
			float xMargin = (menuLabels[0].Length +
				menuLabels[1].Length)*menuSize*0.9f;
			float xPadding = 10;
			menuBoundingBoxes[0] = new RectangleF(windowSize.Width - xMargin + xPadding,
				menuY, menuLabels[0].Length * menuSize - xPadding, menuSize);
			menuBoundingBoxes[1] = new RectangleF(windowSize.Width - menuLabels[1].Length*menuSize - 5,
				menuY, menuLabels[1].Length*menuSize, menuSize);

			menuFont.AddString(menuLabels[0], menuBoundingBoxes[0],
				BitmapFont.Align.Right, menuSize, menuPlayColor, true);
			menuFont.AddString(menuLabels[1], menuBoundingBoxes[1],
				BitmapFont.Align.Right, menuSize, menuCancelColor, true);

			// Highlight the current one
			int highlighted = playHighlight ? 0 : 1;
			// The highlighted label is added a second time, after both labels, offset 2 pixels
			// right and down in the highlight color.
			RectangleF highlightBox = new RectangleF(menuBoundingBoxes[highlighted].X + 2,
				menuBoundingBoxes[highlighted].Y + 2,
				menuBoundingBoxes[highlighted].Width, menuBoundingBoxes[highlighted].Height);
			menuFont.AddString(menuLabels[highlighted], highlightBox,
				BitmapFont.Align.Right, menuSize, highlightColor, true);
		}

		/// <summary>
		/// Message handling method for the OnLostDevice message
		/// </summary>
		public override void OnLostDevice()
		{
			if(backgroundSurface != null)
			{
				backgroundSurface.Dispose();
				backgroundSurface = null;
			}
			if(titleFont != null) titleFont.OnLostDevice();
			if(menuFont != null) menuFont.OnLostDevice();
			levelList.OnLostDevice();
			descriptionBox.OnLostDevice();
			// OnDestroyDevice disposes the sprite without clearing the field, so a disposed sprite
			// is skipped here.
			if(spriteBatch != null && !spriteBatch.Disposed)
				spriteBatch.OnLostDevice();
		}

		/// <summary>
		/// Initialize filenames for files used in the GameState
		/// </summary>
		public override void Initialize()
		{
			IConfigSource config = Wormings.Settings;
			config.ExpandKeyValues();

			// Background
			backgroundFile = config.Configs["Resources"].Get("MenuBackground");
			// Shows how to use the ImageInformation struct
			backgroundInformation = TextureLoader.ImageInformationFromFile(backgroundFile);

			string titleFontConfigFile = config.Configs["Resources"].Get("TitleFontFile");
			string titleFontTextureFile =
				config.Configs["Resources"].Get("TitleFontTexture");
			titleFont = new BitmapFont(titleFontConfigFile, titleFontTextureFile);
			titleMinSize = config.Configs["OptionsScreenFontConfig"].GetFloat("TitleMinSize");
			titleMediumSize = config.Configs["OptionsScreenFontConfig"].GetFloat("TitleMediumSize");
			titleMaxSize = config.Configs["OptionsScreenFontConfig"].GetFloat("TitleMaxSize");

			string menuFontConfigFile = config.Configs["Resources"].Get("MenuFontFile");
			string menuTextureFile =
				config.Configs["Resources"].Get("MenuFontTexture");
			menuFont = new BitmapFont(menuFontConfigFile, menuTextureFile);
			menuMinSize = config.Configs["OptionsScreenFontConfig"].GetFloat("MenuMinSize");
			menuMediumSize = config.Configs["OptionsScreenFontConfig"].GetFloat("MenuMediumSize");
			menuMaxSize = config.Configs["OptionsScreenFontConfig"].GetFloat("MenuMaxSize");

			// Every *.ini file in LevelsPath becomes a level. GetFiles does not guarantee any
			// order.
			FindLevelDescr(config.Configs["Resources"].Get("LevelsPath"));

			// Calculates maximum coordinates for button boxes
			int levelListXMargin = 5;
			int levelListPosX = levelListXMargin;
			Size screenSize = gameForm.ScreenSize;
			float titleSize = screenSize.Width == 1366 ? titleMaxSize :
				screenSize.Width == 1024 ? titleMediumSize : titleMinSize;
			// The list starts below the title: a title size of 40 gives 70.
			int levelListPosY = (int) ((int) titleSize * 1.77f);
			float menuSize = screenSize.Width == 1366 ? menuMaxSize :
				screenSize.Width == 1024 ? menuMediumSize : menuMinSize;
			
			levelList = new LevelListBox(this, (int) WidgetID.LevelListId, 
				new Point(levelListPosX, levelListPosY), 
				(int) (screenSize.Width * 0.48f),
				screenSize.Height - levelListPosY - levelListXMargin,
				levelDescPaths);
			// Puts the menu labels on the bottom edge of the list.
			menuY = levelList.Position.Y + levelList.Height - menuSize;

			// The menu boxes must exist before the description box, whose height uses
			// menuBoundingBoxes[0].Height.
			BuildTitle();
			BuildMenu();
			
			// The list takes 48% of the width. At 1024 the list is 491 wide, the description box
			// starts at 501 and is 518 wide.
			int levelDescriptionPosX = levelList.Position.X + levelList.Width +
				levelListXMargin;
			descriptionBox = new LevelDescriptionBox(
				new Point(levelDescriptionPosX, levelListPosY),
				screenSize.Width - levelDescriptionPosX - levelListXMargin,
				(int) (screenSize.Height - levelListPosY - menuBoundingBoxes[0].Height - levelListXMargin),
				levelList.CurrentLevel);
		}

		/// <summary>
		/// Find all level settings ini files path given the path the the levels dir
		/// </summary>
		private void FindLevelDescr(string levelsDir)
		{
			DirectoryInfo levelsDirInfo = new DirectoryInfo(levelsDir);
			FileInfo[] levelFiles = levelsDirInfo.GetFiles("*.ini");
			this.levelDescPaths = new string[levelFiles.Length];
			for(int i = 0; i < levelFiles.Length; i++)
			{
				this.levelDescPaths[i] = levelFiles[i].FullName;
			}
		}

		/// <summary>
		/// Message handling method for the OnRenderFrame message - Render Loop
		/// </summary>
		public override void OnRenderFrame(Device graphicsDevice, float elapsedTime)
		{
			// Clear the back buffer
			graphicsDevice.Clear( ClearFlags.Target, Color.Black, 1.0f, 0 );

			// Sprites turn on alpha blending themselves in Begin, so it is switched off for the
			// background copy.
			graphicsDevice.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
			graphicsDevice.SetRenderState( RenderStates.Lighting, false );
			graphicsDevice.SetRenderState(RenderStates.AlphaBlendEnable, false);
			
			graphicsDevice.BeginScene();

			// Render the background image
			if(backgroundSurface != null)
			{
				// Get a pointer to the back buffer
				Surface backBuffer = graphicsDevice.GetBackBuffer(0, 0, BackBufferType.Mono);
				// Scale the image to the current device resolution setting
				graphicsDevice.StretchRectangle(
					backgroundSurface, new Rectangle(0,0,backgroundInformation.Width, backgroundInformation.Height),
					backBuffer, new Rectangle(0,0,
					graphicsDevice.PresentationParameters.BackBufferWidth, graphicsDevice.PresentationParameters.BackBufferHeight),
					TextureFilter.None);
				// The back buffer reference is released every frame.
				backBuffer.Dispose();
			}

			// Fonts and widgets are drawn after the background so they appear over it.
			menuFont.Render(graphicsDevice);
			titleFont.Render(graphicsDevice);
			levelList.Draw(graphicsDevice, spriteBatch);
			descriptionBox.Draw(graphicsDevice, spriteBatch);
			graphicsDevice.EndScene();

			graphicsDevice.Present();
		}

		/// <summary>
		/// Processes messages and returns a structure with messages
		/// to manage the game flow stack.
		/// </summary>
		public override StackUpdate OnGameProcessing(float elapsedTime)
		{
			// Build the StackUpdate structure to be returned
			StackUpdate structUpdate;
			// A pending state is handed over once and then cleared. The music stops only when this
			// screen is left.
			structUpdate.PopCurrentState = (nextGameState != null);
			if(nextGameState != null)
				gameForm.StopMusic();
			structUpdate.NewState = nextGameState;

			// reset the new game state to null
			nextGameState = null;
			return (structUpdate);
		}

		/// <summary>
		/// Message handling method for the OnMouseDoubleClick message
		/// </summary>
		public override void OnMouseDoubleClick(MouseEventArgs e)
		{
			levelList.OnMouseDoubleClick(e);
		}

		/// <summary>
		/// Message handling method for the OnMouseDown message
		/// </summary>
		public override void OnMouseDown(MouseEventArgs e)
		{
			// A click on Play or Back is consumed. Only clicks elsewhere reach the list.
			if(menuBoundingBoxes[0].Contains(e.Location))
			{
				playHighlight = true;
				// Highlight label
				BuildMenu();
				nextGameState = new LoadingScreen(gameForm, levelList.CurrentLevelIniPath);
				return;
			}
			else if(menuBoundingBoxes[1].Contains(e.Location))
			{
				playHighlight = false;
				// Highlight label
				BuildMenu();
				gameForm.GoBackToMain();
				return;
			}

			levelList.OnMouseDown(e);
		}

		/// <summary>
		/// Message handling method for OnKeyDown event.
		/// Handles arrow movement in the LevelSelectionScreen
		/// </summary>
		public override void OnKeyDown(KeyEventArgs e)
		{
			// With only two options, Left and Right both just toggle the highlight.
			switch(e.KeyCode)
			{
				case Keys.Left:
				case Keys.Right:
					playHighlight = !playHighlight;
					BuildMenu();
					break;
				case Keys.Up:
				case Keys.Down:
					levelList.OnKeyDown(e);
					break;
				case Keys.Return:
					if (playHighlight)
					{
						nextGameState = new LoadingScreen(gameForm,
							levelList.CurrentLevelIniPath);
					}
					else gameForm.GoBackToMain();
					break;
				case Keys.Escape:
					gameForm.GoBackToMain();
					break;
			}
		}

		/// <summary>
		/// Message handling method for the OnMouseWheel message
		/// </summary>
		public override void OnMouseWheel(MouseEventArgs e)
		{
			levelList.OnMouseWheel(e);
		}
		
		/// <summary>
		/// Message handling method for the OnMouseUp message
		/// </summary>
		public override void OnMouseUp(MouseEventArgs e)
		{
			levelList.OnMouseUp(e);
		}

		/// <summary>
		/// Message handling method for the OnMouseMove message
		/// </summary>
		public override void OnMouseMove(MouseEventArgs e)
		{
			// Hovering over a label moves the highlight the same way a click does.
			if(menuBoundingBoxes[0].Contains(e.Location))
			{
				playHighlight = true;
				// Highlight label
				BuildMenu();
				return;
			}
			else if(menuBoundingBoxes[1].Contains(e.Location))
			{
				playHighlight = false;
				// Highlight label
				BuildMenu();
				return;
			}

			levelList.OnMouseMove(e);
		}
				

		/// <summary>
		/// Message handling method for the OnWidget message
		/// </summary>
		public override void OnWidget(int widgetID, object data)
		{
			if(widgetID == (int) WidgetID.LevelListId)
			{
				// Null data means a level was chosen. Any other data must be a LevelDescriptor, or
				// the cast throws.
				if(data == null)
				{
					// A level has been chosen in the list
					nextGameState = new LoadingScreen(gameForm, 
						levelList.CurrentLevelIniPath);
				}
				else
				{
					descriptionBox.UpdateDescription((LevelDescriptor) data);
				}
			}
		}
	}
}
