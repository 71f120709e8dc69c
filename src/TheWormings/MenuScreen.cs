using System;
using System.Drawing;
using Nini.Config;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace TheWormings 
{
	/// <summary>
	/// Abstract Class to create a generic menu screen
	/// </summary>
	public abstract class MenuScreen : GameState
	{
		/// <summary>
		/// Divisor for the title's top edge, e.g. a 768 pixel high screen puts it at 76. BuildMenu
		/// reuses it so the menu starts below the title.
		/// </summary>
		protected const int TITLE_DISTANCE_FACTOR = 10;

		protected Wormings gameForm;
		protected Surface backgroundSurface;
		protected ImageInformation backgroundInformation;

		protected BitmapFont titleFont;
		protected BitmapFont menuFont;
		protected float titleMinSize;
		protected float titleMediumSize;
		protected float titleMaxSize;
		protected float menuMinSize;
		protected float menuMediumSize;
		protected float menuMaxSize;
		protected float currentMenuSize;

		// Color values
		protected readonly ColorValue highlightColor = 
			ColorValue.FromColor(Color.Yellow);
		protected readonly ColorValue menuColor = 
			ColorValue.FromColor(Color.Coral);
		protected readonly ColorValue titleColor = 
			ColorValue.FromColor(Color.PaleGreen);

		/// <summary>
		/// Contains every menu item
		/// </summary>
		protected MenuItem[] menuItems;
		/// <summary>
		/// The index of the menu item that must appear highlighted
		/// </summary>
		protected int highlightedIndex;

		/// <summary>
		/// String label for the menu item in title case
		/// </summary>
		protected string[] menuLabels;
		/// <summary>
		/// Title for the GameState in title case
		/// </summary>
		protected string title;
		/// <summary>
		/// The new game state to instantiate
		/// </summary>
		protected GameState nextGameState;

		/// <summary>
		/// Retrieve the background surface
		/// </summary>
		public Surface BackgroundSurface
		{
			get{ return backgroundSurface;}
		}

		/// <summary>
		/// Retrieve the background image information
		/// </summary>
		public ImageInformation BackgroundInformation
		{
			get{ return backgroundInformation;}
		}

		/// <summary>
		/// Fonts are created in Initialize, so this must run after it.
		/// </summary>
		public override void OnCreateDevice(Device graphicsDevice)
		{
			menuFont.OnCreateDevice(graphicsDevice);
			titleFont.OnCreateDevice(graphicsDevice);
		}

		public override void OnDestroyDevice()		
		{
			if(titleFont != null) titleFont.OnDestroyDevice();
			if(menuFont != null) menuFont.OnDestroyDevice();
		}

		/// <summary>
		/// Layout depends on the screen size, so strings are rebuilt on reset. The title goes first
		/// because BuildMenu reads its line height.
		/// </summary>
		public override void OnResetDevice(Device graphicsDevice)
		{
			if(titleFont != null) titleFont.OnResetDevice(graphicsDevice);
			if(menuFont != null) menuFont.OnResetDevice(graphicsDevice);
			BuildTitle();
			BuildMenu();
		}

		/// <summary>
		/// The background is released here and left null; rendering skips it until a surface is
		/// assigned again.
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
		}

		protected void BuildTitle() 
		{
			titleFont.ClearStrings();
			Size windowSize = gameForm.ScreenSize;

			// Only an exact width of 1366 or 1024 picks the larger sizes; every other width, wider
			// ones too, uses the minimum size.
			float titleSize = windowSize.Width == 1366 ? titleMaxSize :
				windowSize.Width == 1024 ? titleMediumSize : titleMinSize;

			int lineSpacing = 20;

			// Width is estimated as characters times size, e.g. 10 characters at 32 give 320,
			// centred at (Width - 320) / 2.
			int fontWidth = (int)(title.Length*titleSize);
			titleFont.AddString(title, new RectangleF(
				(windowSize.Width - fontWidth) / 2, 
				windowSize.Height / TITLE_DISTANCE_FACTOR,
				fontWidth, titleSize + lineSpacing), BitmapFont.Align.Center,
				titleSize, titleColor, true);
		}

		protected void BuildMenu()
		{
			Size windowSize = gameForm.ScreenSize;
			currentMenuSize = windowSize.Width == 1366 ? menuMaxSize :
				windowSize.Width == 1024 ? menuMediumSize : menuMinSize;
			
			// The menu starts under the title top, plus the title line height, plus a gap of two
			// menu sizes.
			int menuY =
				(int) (windowSize.Height / TITLE_DISTANCE_FACTOR + 
				titleFont.GetLineHeight(0) + currentMenuSize * 2);
			int menuX;
			int menuWidth;
			int spaceBefore = 20;
			int menuHeight = (int) currentMenuSize + spaceBefore;

			menuFont.ClearStrings();
			// Strings 0..Length-1 are the items. The highlight is added last, at index
			// menuItems.Length, which HighlightMenu relies on.
			for(int i = 0; i < menuItems.Length; i++)
			{
				// Menu gap 
				menuWidth = (int) (menuLabels[i].Length * currentMenuSize);
				
				// Center menu items
				menuX = (windowSize.Width - menuWidth) / 2;
				
				// Items are spaced 1.5 sizes apart, e.g. size 20 gives offsets 0, 30, 60.
				int itemY = (int) (menuY + currentMenuSize * (1.5 * i));
				// Used to align the menu vertically below the title
				// Note that the width does not count the real label only the
				// fixed heading
				menuItems[i].UpdateXYSize(
					new Point(menuX, itemY), menuWidth, menuHeight);
				menuFont.AddString(menuItems[i].Label, menuItems[i].BoundingBox, 
					menuItems[i].LabelHAligment, currentMenuSize, menuColor, 
					true);
			}
			
			// Highlight the current value
			RectangleF highlightBox = new RectangleF(
				menuItems[highlightedIndex].BoundingBox.X - 2, 
				menuItems[highlightedIndex].BoundingBox.Y + 2,
				menuItems[highlightedIndex].BoundingBox.Width, 
				menuItems[highlightedIndex].BoundingBox.Height);
			// The highlight is drawn over the normal label, shifted 2 left and 2 down.
			menuFont.AddString(menuItems[highlightedIndex].Label, highlightBox,
				menuItems[highlightedIndex].LabelHAligment, currentMenuSize, 
				highlightColor, true);
		}

		/// <summary>
	    /// Initialize filenames for files used in the GameState
		/// </summary>
		public override void Initialize()
		{
			// Subclasses must allocate menuLabels and menuItems before this runs, with menuItems
			// at least as long as menuLabels.
			IConfigSource config = Wormings.Settings;
			config.ExpandKeyValues();

			string titleFontConfigFile = config.Configs["Resources"].Get("TitleFontFile");
			string titleFontTextureFile = config.Configs["Resources"].Get("TitleFontTexture");

			string menuFontConfigFile = config.Configs["Resources"].Get("MenuFontFile");
			string menuTextureFile = config.Configs["Resources"].Get("MenuFontTexture");
			titleFont = new BitmapFont(titleFontConfigFile, titleFontTextureFile);
			menuFont = new BitmapFont(menuFontConfigFile, menuTextureFile);
			titleMinSize = config.Configs["MainMenuFontConfig"].GetFloat("TitleMinSize");
			titleMediumSize = config.Configs["MainMenuFontConfig"].GetFloat("TitleMediumSize");
			titleMaxSize = config.Configs["MainMenuFontConfig"].GetFloat("TitleMaxSize");
			menuMinSize = config.Configs["MainMenuFontConfig"].GetFloat("MenuMinSize");
			menuMediumSize = config.Configs["MainMenuFontConfig"].GetFloat("MenuMediumSize");
			menuMaxSize = config.Configs["MainMenuFontConfig"].GetFloat("MenuMaxSize");

			for(int i = 0; i < menuLabels.Length; i++) 
			{
				this.menuItems[i] = new MenuItem(menuLabels[i], BitmapFont.Align.Center);
			}
		}

		/// <summary>
		/// Message handling method for the OnRenderFrame message - Render Loop
		/// </summary>
		public override void OnRenderFrame(Device graphicsDevice, float elapsedTime)
		{
			graphicsDevice.Clear( ClearFlags.Target, Color.Black, 0.0f, 0 );
			
			graphicsDevice.BeginScene();

			graphicsDevice.SetRenderState(RenderStates.AlphaBlendEnable, false);
			
			graphicsDevice.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;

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
				// The back buffer is fetched every frame, so each reference is released here.
				backBuffer.Dispose();
			}

			// Fonts render after the background so text is drawn on top of it.
			titleFont.Render(graphicsDevice);
			menuFont.Render(graphicsDevice);

			graphicsDevice.EndScene();
			graphicsDevice.Present();
		}

		/// <summary>
		/// Message handling method for OnKeyDown event.
		/// Handles arrow movement in the MainMenu
		/// </summary>
		public override void OnKeyDown(KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.Up:
					// Movement stops at the first and last items; it does not wrap.
					if(highlightedIndex > 0)
					{
						--highlightedIndex;
						HighlightMenu();
					}
					break;
				case Keys.Down:
					if(highlightedIndex < menuItems.Length - 1)
					{
						++highlightedIndex;
						HighlightMenu();
					}
					break;
				case Keys.Return:
					HandleMenuSelection();
					break;
				default:
					break;
			}
		}

		protected void HighlightMenu()
		{
			// Removes only the previous highlight string, the last one added, so exactly one
			// highlight exists at a time.
			menuFont.ClearString(menuItems.Length);
			RectangleF highlightBox = new RectangleF(
				menuItems[highlightedIndex].BoundingBox.X - 2, 
				menuItems[highlightedIndex].BoundingBox.Y + 2,
				menuItems[highlightedIndex].BoundingBox.Width, 
				menuItems[highlightedIndex].BoundingBox.Height);
			menuFont.AddString(menuItems[highlightedIndex].Label, highlightBox,
				menuItems[highlightedIndex].LabelHAligment, currentMenuSize, 
				highlightColor, true);
		}
			
		public override void OnMouseClick(MouseEventArgs e)
		{
			for(int i = 0; i < menuItems.Length; i++)
			{
				// Click hit-testing reuses the move test; the first matching item wins.
				if(menuItems[i].OnMouseMove(e))
				{
					highlightedIndex = i;
					HighlightMenu();
					// Highlight before selecting so the chosen item shows highlighted if the state
					// stays.
					HandleMenuSelection();
					return;
				}
			}
		}

		public override void OnMouseMove(MouseEventArgs e)
		{
			for(int i = 0; i < menuItems.Length; i++)
			{
				if(menuItems[i].OnMouseMove(e))
				{
					highlightedIndex = i;
					HighlightMenu();
					return;
				}
			}
		}

		/// <summary>
		/// Handles the menu selection chosen
		/// </summary>
		protected abstract void HandleMenuSelection();

	}
}
