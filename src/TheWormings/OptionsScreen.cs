/*
 * Runs the options menu: a title, six menu labels, a Yes/No fullscreen pair, a resolution box and
 * two volume sliders, all sized and placed by client width (1366, 1024, or a smallest layout for
 * anything else). Initialize must run before OnCreateDevice, because it creates the fonts, the
 * widgets and the texture paths those later calls use without null checks. OnResetDevice lays
 * everything out, and OnRenderFrame draws it. Key and mouse input moves highlightedIndex and
 * routes events to the widgets, which report back through OnWidget. Escape or Back saves to the
 * ini source and sets saveAndExit; OnGameProcessing passes that flag, or a pending next state, on
 * to the caller.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.DirectX.Direct3D;
using Nini.Config;

namespace TheWormings
{
	public class OptionsScreen : GameState
	{
		/// <summary>
		/// Enum: WidgetID.
		/// Purpose: identify widget types.
		/// </summary>
		private enum WidgetID
		{
			/// <summary>
			/// Numbering starts at 1, so MUSICVOLSLIDER is 2 and RESOLUTIONBOX is 3; Initialize
			/// gives these ids to the widgets, and OnWidget switches on them.
			/// </summary>
			FXVOLSLIDER = 1,
			MUSICVOLSLIDER,
			RESOLUTIONBOX
		}


		#region Instance variables/assets.
		private Wormings gameForm;
		/// <summary>
		/// Only its BackgroundSurface and BackgroundInformation are used here, to paint the same
		/// background in OnRenderFrame.
		/// </summary>
		private MenuScreen menuScreen;				// Return to menu screen.

		// Title and menu's texts.
		private const string title = "OPTIONS"; // Title text.
		private BitmapFont titleFont;	// Title font.
		private BitmapFont menuFont;	// Menu font.
		private BitmapFont fullscreenVarsFont;	// Fullscreen labels font.
		// Font size handling.
		private float titleMinSize, titleMediumSize, titleMaxSize;
		/// <summary>
		/// Read from the OptionsScreenFontConfig section in Initialize; one of each trio is picked
		/// by client width.
		/// </summary>
		private float menuMinSize, menuMediumSize, menuMaxSize;
		/// <summary>
		/// Set by BuildMenu and BuildFullscreenVars, then reused by HighlightMenu so the highlight
		/// string has the same size as the labels.
		/// </summary>
		private float currentMenuSize;

		// Widgets.
		private ResolutionBox resolutionBox;
		/// <summary>
		/// The title's top edge is client height divided by this, in integer division: a height of
		/// 768 gives 54. BuildMenu and BuildFullscreenVars use the same offset so their rows start
		/// below the title.
		/// </summary>
		private const int TITLE_DISTANCE_FACTOR = 14;
		private string normalArrowTextureFile;
		private string selectedArrowTextureFile;
		/// <summary>
		/// Loaded in OnCreateDevice, given by reference to the resolution box, and disposed in
		/// OnDestroyDevice.
		/// </summary>
		private Texture normalArrowTexture;
		private Texture selectedArrowTexture;

		// Volume sliders.
		private Slider[] volSliders;
		private string normalMarkerTextureFile;
		private string selectedMarkerTextureFile;
		private Texture normalMarkerTexture;
		private Texture selectedMarkerTexture;

		// Flags.
		private bool saveAndExit;
		/// <summary>
		/// Set only by HandleMenuSelection; OnGameProcessing hands it out once and then clears it.
		/// </summary>
		private GameState nextGameState;

		// Menu items.
		private readonly String[] menuLabels = { "Screen resolution", "Fullscreen", "Music volume", "Effects volume", "Controls configuration", "Back" };	// Menu labels.
		private MenuItem[] menuItems;	// Menu voices.
		private MenuItem[] fullscreenVars;
		/// <summary>
		/// Starts at 0, so "Screen resolution" is highlighted when the screen opens.
		/// </summary>
		private int highlightedIndex;	// Institute a sort of selection index.

		// Sprite used to draw the widgets.
		private Sprite batchSprite;

		// Colors.
		private readonly ColorValue menuColor = ColorValue.FromColor(System.Drawing.Color.Coral);
		private readonly ColorValue highlightColor = ColorValue.FromColor(System.Drawing.Color.Yellow);
		private readonly ColorValue titleColor = ColorValue.FromColor(System.Drawing.Color.PaleGreen);
		#endregion


		public OptionsScreen(Wormings w, MenuScreen m)
		{
			gameForm = w;
			menuScreen = m;
			menuItems = new MenuItem[menuLabels.Length];
			// Index 0 is "Yes" (fullscreen) and index 1 is "No" (windowed), as filled in by
			// Initialize.
			fullscreenVars = new MenuItem[2];		// Yes, No.
			// Index 0 is the music slider and index 1 is the effects slider.
			volSliders = new Slider[2];
		}


		public override void OnCreateDevice(Device graphicsDevice)
		{
			menuFont.OnCreateDevice(graphicsDevice);
			titleFont.OnCreateDevice(graphicsDevice);
			fullscreenVarsFont.OnCreateDevice(graphicsDevice);

			// The file paths come from the WidgetsConfig section read in Initialize.
			normalMarkerTexture = TextureLoader.FromFile(graphicsDevice, normalMarkerTextureFile);
			selectedMarkerTexture = TextureLoader.FromFile(graphicsDevice, selectedMarkerTextureFile);
			normalArrowTexture = TextureLoader.FromFile(graphicsDevice, normalArrowTextureFile);
			selectedArrowTexture = TextureLoader.FromFile(graphicsDevice, selectedArrowTextureFile);

			resolutionBox.NormalArrowTexture = normalArrowTexture;
			resolutionBox.SelectedArrowTexture = selectedArrowTexture;
			// The textures are assigned before the widget's own OnCreateDevice so the widget
			// already holds them when it sets up.
			resolutionBox.OnCreateDevice(graphicsDevice);

			for(int i = 0; i < volSliders.Length; ++i)
			{
				volSliders[i].NormalMarkerTexture = normalMarkerTexture;
				volSliders[i].SelectedMarkerTexture = selectedMarkerTexture;
				volSliders[i].OnCreateDevice(graphicsDevice);
			} 

			batchSprite = new Sprite(graphicsDevice);
		}


		public override void OnDestroyDevice()
		{
			if(titleFont != null) titleFont.OnDestroyDevice();
			if(menuFont != null)  menuFont.OnDestroyDevice();
			if(fullscreenVarsFont != null)  fullscreenVarsFont.OnDestroyDevice();
			// The resolution box and sliders are called without null checks, so this relies on
			// Initialize having created them.
			resolutionBox.OnDestroyDevice();
			for(int i = 0; i < volSliders.Length; ++i)
				volSliders[i].OnDestroyDevice();
			
			if(batchSprite != null) batchSprite.Dispose();

			if(normalMarkerTexture != null) normalMarkerTexture.Dispose();
			if(selectedMarkerTexture != null) selectedMarkerTexture.Dispose();
			if(normalArrowTexture != null) normalArrowTexture.Dispose();
			if(selectedArrowTexture != null) selectedArrowTexture.Dispose();
		}


		public override void OnResetDevice(Device graphicsDevice)
		{
			if(titleFont != null) titleFont.OnResetDevice(graphicsDevice);
			if(menuFont  != null) menuFont.OnResetDevice(graphicsDevice);
			if(fullscreenVarsFont != null) fullscreenVarsFont.OnResetDevice(graphicsDevice);
			
			// Build title and menu.
			BuildTitle();
			// BuildMenu reads the title font's line height, so BuildTitle has to run before it.
			BuildMenu();
			BuildFullscreenVars();

			Widget.LabelSize labelType;
			int widgetX;

			// Widget dimensions.
			Size widgetDimensions =
				gameForm.ClientSize.Width == 1366 ? new Size(400, 40) :
					gameForm.ClientSize.Width == 1024 ? new Size(320, 35) :
					new Size(245, 30);

			// Widget label size.
			labelType =
				gameForm.ClientSize.Width == 1366 ? Widget.LabelSize.MAX :
					gameForm.ClientSize.Width == 1024 ? Widget.LabelSize.MEDIUM :
					Widget.LabelSize.MIN;

			// X widget align.
			widgetX =
				gameForm.ClientSize.Width == 1366 ? 825 :
					gameForm.ClientSize.Width == 1024 ? 670 :
					510;

			resolutionBox.CurrentLabelSize = labelType;
			// Lines the box up with the first menu row, a seventh of its height lower: with a menu
			// size of 30, the row height is 50, so the box sits 7 pixels below the row's top.
			resolutionBox.UpdateXYSize(new Point(widgetX, menuItems[0].BoundingBox.Y + menuItems[0].BoundingBox.Height / 7), widgetDimensions.Width, widgetDimensions.Height);
			resolutionBox.OnResetDevice(graphicsDevice);


			// Add sliders.
			int volumeY =
				gameForm.ClientSize.Width == 1366 ? 355 :
					gameForm.ClientSize.Width == 1024 ? 326 :
					275;
			int offsetY = 
				gameForm.ClientSize.Width == 1366 ? 80 :
					gameForm.ClientSize.Width == 1024 ? 70 :
					60;

			for(int i = 0; i < volSliders.Length; ++i)
			{
				// Adds offsetY * i to the running value: i = 0 adds nothing and i = 1 adds one
				// offset. At width 1024 the music slider sits at y 326 and the effects slider at
				// 396.
				volumeY += offsetY * i;
				volSliders[i].CurrentLabelSize = labelType;
				volSliders[i].UpdateXYSize(new Point(widgetX, volumeY),
					widgetDimensions.Width, widgetDimensions.Height);
				volSliders[i].OnResetDevice(graphicsDevice);
			}

			if(batchSprite != null)	batchSprite.OnResetDevice();
		}


		public override void OnLostDevice()
		{
			if(titleFont != null) titleFont.OnLostDevice();
			if(menuFont  != null) menuFont.OnLostDevice();
			if(fullscreenVarsFont != null) fullscreenVarsFont.OnLostDevice();
			resolutionBox.OnLostDevice();
			for(int i = 0; i < volSliders.Length; ++i)
				volSliders[i].OnLostDevice();
			
			// Also checks Disposed, because OnDestroyDevice may already have disposed the sprite.
			if(batchSprite != null && !batchSprite.Disposed) batchSprite.OnLostDevice();
		}


		private void BuildTitle()
		{
			titleFont.ClearStrings();

			// Get the client dimensions for calculating title coordinates.
			Size clientSize = gameForm.ClientSize;
			float titleSize =
				clientSize.Width == 1366 ? titleMaxSize :
					clientSize.Width == 1024 ? titleMediumSize :
					titleMinSize;

			// Area for text.
			int ySpace = 20;		// Y-Space for eleborating text area.
			// Width is estimated as character count times font size: "OPTIONS" at size 40 gives
			// 280, centred at (1024 - 280) / 2 = 372 on a 1024-wide client.
			int textWidth = (int)(title.Length * titleSize);
			titleFont.AddString(title, new RectangleF((clientSize.Width - textWidth) / 2, clientSize.Height / TITLE_DISTANCE_FACTOR,
				textWidth, titleSize + ySpace),
				BitmapFont.Align.Center, titleSize, titleColor, true);
		}


		private void BuildMenu()
		{
			// Get the client dimensions of client window.
			Size clientSize = gameForm.ClientSize;

			// Evaluate scales.
			currentMenuSize =
				clientSize.Width == 1366 ? menuMaxSize :
					clientSize.Width == 1024 ? menuMediumSize :
					menuMinSize;

			// Usable integer fields by iteration for menu items.
			Point point;								// Upper-left point for menuItems[x].
			int startY = (int)((clientSize.Height / TITLE_DISTANCE_FACTOR) + titleFont.GetLineHeight(0) + currentMenuSize);
			int width;
			
			int ySpace = 20;										// Y-Space for elaborating text area.
			int height = (int)(currentMenuSize) + ySpace;			// Text height.

			menuFont.ClearStrings();

			// Compute menu item bounding-boxes.
			for(int i = 0; i < menuItems.Length; ++i)
			{
				// Find text length in pixels, then update dimensions.
				width = (int)(menuLabels[i].Length * currentMenuSize);

				// Compute the menu item points.
				point = (i == menuItems.Length - 1) ?
					new Point(clientSize.Width - width - ySpace, (int)(clientSize.Height - 2 * ySpace - currentMenuSize)) :
					new Point(ySpace, (int)(startY + currentMenuSize * 1.5 * i));

				menuItems[i].UpdateXYSize(point, width, height);
				menuFont.AddString(menuItems[i].Label, menuItems[i].BoundingBox, menuItems[i].LabelHAligment,
					currentMenuSize, menuColor, true);
			}

			// Hard-coded for nice wrapping.
			RectangleF rect = new RectangleF(menuItems[highlightedIndex].BoundingBox.X - 2, menuItems[highlightedIndex].BoundingBox.Y + 2,
				menuItems[highlightedIndex].BoundingBox.Width, menuItems[highlightedIndex].BoundingBox.Height);
			menuFont.AddString(menuItems[highlightedIndex].Label, rect, menuItems[highlightedIndex].LabelHAligment,
				currentMenuSize, highlightColor, true);
		}


		private void BuildFullscreenVars()
		{
			// Get the client dimensions of client window.
			Size clientSize = gameForm.ClientSize;

			// Evaluate scales.
			currentMenuSize =
				clientSize.Width == 1366 ? menuMaxSize :
					clientSize.Width == 1024 ? menuMediumSize :
					menuMinSize;

			// Usable integer fields by iteration for menu items.
			int startY = (int)((clientSize.Height / TITLE_DISTANCE_FACTOR) + titleFont.GetLineHeight(0) + currentMenuSize * 2.5);

			int labelWidth = (int)(2 * currentMenuSize);			// Width of the fullscreen buttons.
			// With size 30, each choice is 60 wide, and at width 1024 "Yes" starts at 874 and "No"
			// at 934, ending 30 pixels before the right edge.
			int startX = (int)(clientSize.Width - labelWidth * 2.5);
			int ySpace = 20;										// Y-Space for elaborating text area.
			int height = (int)(currentMenuSize) + ySpace;			// Text height.

			fullscreenVarsFont.ClearStrings();

			// Compute fullscreenVars item bounding-boxes.
			Point point;
			for(int i = 0; i < fullscreenVars.Length; ++i)
			{
				// Compute the menu item points.
				point = (i == 0) ? new Point(startX, startY) : new Point(startX + labelWidth, startY);

				fullscreenVars[i].UpdateXYSize(point, labelWidth, height);
				fullscreenVarsFont.AddString(fullscreenVars[i].Label, fullscreenVars[i].BoundingBox,
					fullscreenVars[i].LabelHAligment, currentMenuSize, menuColor, true);
			}

			// Highlight actual selection.
			int index = gameForm.CurrentSettings.PresentParameters.Windowed ? 1 : 0;

			// Hard-coded for nice wrapping.
			RectangleF rect = new RectangleF(fullscreenVars[index].BoundingBox.X - 2, fullscreenVars[index].BoundingBox.Y + 2,
				fullscreenVars[index].BoundingBox.Width, fullscreenVars[index].BoundingBox.Height);
			fullscreenVarsFont.AddString(fullscreenVars[index].Label, rect, fullscreenVars[index].LabelHAligment,
				currentMenuSize, highlightColor, true);
		}


		public override void Initialize()		
		{
			IConfigSource config = Wormings.Settings;
			// Nini expands references between key values here, before any values are read.
			config.ExpandKeyValues();
			// Load the font.
			string fontFile = config.Configs["Resources"].Get("TitleFontFile");
			string fontTexture = config.Configs["Resources"].Get("TitleFontTexture");
			titleFont = new BitmapFont(fontFile, fontTexture);

			fontFile = config.Configs["Resources"].Get("MenuFontFile");
			fontTexture = config.Configs["Resources"].Get("MenuFontTexture");
			menuFont = new BitmapFont(fontFile, fontTexture);
			// Shares the menu font's files but is a separate instance, so ToggleFullscreen can
			// clear and rebuild the Yes/No strings without touching the menu labels.
			fullscreenVarsFont = new BitmapFont(fontFile, fontTexture);

			// Get the min, medium and max size for fonts.
			titleMinSize = config.Configs["OptionsScreenFontConfig"].GetFloat("TitleMinSize");
			titleMediumSize = config.Configs["OptionsScreenFontConfig"].GetFloat("TitleMediumSize");
			titleMaxSize = config.Configs["OptionsScreenFontConfig"].GetFloat("TitleMaxSize");
			menuMinSize = config.Configs["OptionsScreenFontConfig"].GetFloat("MenuMinSize");
			menuMediumSize = config.Configs["OptionsScreenFontConfig"].GetFloat("MenuMediumSize");
			menuMaxSize = config.Configs["OptionsScreenFontConfig"].GetFloat("MenuMaxSize");

			// Create menu items.
			for(int i = 0; i < menuLabels.Length; ++i)
			{
				// Only the last label ("Back") is right-aligned, matching its bottom-right
				// placement in BuildMenu.
				BitmapFont.Align menuAlignment = (i == menuLabels.Length - 1) ? BitmapFont.Align.Right :
					BitmapFont.Align.Left;
				menuItems[i] = new MenuItem(menuLabels[i], menuAlignment);
			}

			fullscreenVars[0] = new MenuItem("Yes", BitmapFont.Align.Left);
			fullscreenVars[1] = new MenuItem("No", BitmapFont.Align.Right);

			// Widgets.
			resolutionBox = new ResolutionBox(this, (int)WidgetID.RESOLUTIONBOX, gameForm.ScreenSize);

			// Sliders.
			for(int i = 0; i < volSliders.Length; ++i)
			{
				// Slider 0 gets the music id and the music volume, and slider 1 gets the effects
				// id and volume; both range from 0 to 100.
				int id = (i == 1) ? (int)WidgetID.FXVOLSLIDER : (int)WidgetID.MUSICVOLSLIDER;
				int initialValue = (i == 0) ? gameForm.MusicVolume : gameForm.EffectsVolume;
				
				volSliders[i] = new Slider(this, id, 0, 100, initialValue, true);
			}

			// Set up widgets and sliders textures.
			normalArrowTextureFile = config.Configs["WidgetsConfig"].Get("ResolutionBoxNormalArrowTexture");
			selectedArrowTextureFile = config.Configs["WidgetsConfig"].Get("ResolutionBoxSelectedArrowTexture");
			normalMarkerTextureFile = config.Configs["WidgetsConfig"].Get("SliderNormalMarkerTexture");
			selectedMarkerTextureFile = config.Configs["WidgetsConfig"].Get("SliderSelectedMarkerTexture");
		}


		public override StackUpdate OnGameProcessing(float elapsedTime)
		{
			StackUpdate update = new StackUpdate();
			// saveAndExit is passed as a pop request on every call once it is set; a new state is
			// pushed only on the call after it was chosen.
			update.PopCurrentState = saveAndExit;
			update.NewState = nextGameState;

			nextGameState = null;
			return update;
		}


		public override void OnRenderFrame(Device graphicsDevice, float elapsedTime)
		{			
			// Clear back buffer and set up scene.
			graphicsDevice.Clear(ClearFlags.Target, System.Drawing.Color.Black, 1.0f, 0);
			graphicsDevice.BeginScene();



			// For transparency purposes.
			graphicsDevice.SetRenderState(RenderStates.AlphaBlendEnable, false);
			// Texture stage 0 takes its colour from the texture itself.
			graphicsDevice.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;


			// Paint background elements.
			if(menuScreen.BackgroundSurface != null)
			{
				// The background is stretched from its own stored size onto the whole back buffer
				// with no filtering; the back buffer surface is disposed each frame.
				Surface surface = graphicsDevice.GetBackBuffer(0, 0, BackBufferType.Mono);

				graphicsDevice.StretchRectangle(menuScreen.BackgroundSurface,
					new System.Drawing.Rectangle(0, 0, menuScreen.BackgroundInformation.Width, menuScreen.BackgroundInformation.Height),
					surface,
					new System.Drawing.Rectangle(0, 0, graphicsDevice.PresentationParameters.BackBufferWidth, graphicsDevice.PresentationParameters.BackBufferHeight),
					TextureFilter.None);

				surface.Dispose();
			}
			
			// Draw strings.
			titleFont.Render(graphicsDevice);
			menuFont.Render(graphicsDevice);
			fullscreenVarsFont.Render(graphicsDevice);

			// Render sliders and widgets.
			for(int i = 0; i < volSliders.Length; ++i)
				volSliders[i].Draw(graphicsDevice, batchSprite);

			resolutionBox.Draw(graphicsDevice, batchSprite);

			// Done rendering everything, flip surfaces.
			graphicsDevice.EndScene();
			graphicsDevice.Present();
		}


		/// <summary>
		/// Internal function to reflect the changes to menu highlighting.
		/// </summary>
		private void HighlightMenu()
		{
			// Hard-coded for nice wrapping.
			RectangleF rect = new RectangleF(menuItems[highlightedIndex].BoundingBox.X - 2, menuItems[highlightedIndex].BoundingBox.Y + 2,
				menuItems[highlightedIndex].BoundingBox.Width, menuItems[highlightedIndex].BoundingBox.Height);
			// Removes only the appended highlight string and re-adds it for the new row; the six
			// normal labels stay as built.
			menuFont.ClearString(menuItems.Length);
			menuFont.AddString(menuItems[highlightedIndex].Label, rect, menuItems[highlightedIndex].LabelHAligment,
				currentMenuSize, highlightColor, true);
		}


		/// <summary>
		/// Handles key-down events.
		/// </summary>
		/// <param name="e">The key-down event arguments.</param>
		public override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
		{
			// Handle key events.
			switch(e.KeyCode)
			{
				case Keys.Escape:
					// Escape saves and leaves just like the "Back" item.
					WriteToIniSettings();
					saveAndExit = true;
					return;
				case Keys.Up:
					// Scroll up menu item.
					if(highlightedIndex > 0)
					{
						highlightedIndex--;
						HighlightMenu();
					}
					break;
				case Keys.Down:
					// Scroll down menu item.
					if(highlightedIndex < menuItems.Length - 1)
					{
						highlightedIndex++;
						HighlightMenu();
					}
					break;
				case Keys.Return:
					// Handle with selections.
					HandleMenuSelection();
					break;
				case Keys.Left:
				case Keys.Right:
					// Left and Right act on the highlighted row, chosen by its label text. On
					// "Fullscreen" either arrow toggles the mode. Rows 4 and 5 ignore the arrows.
					if(menuItems[highlightedIndex].Label == "Screen resolution")
						resolutionBox.OnKeyDown(e);
					else if(menuItems[highlightedIndex].Label == "Fullscreen")
						ToggleFullscreen();
					else if(menuItems[highlightedIndex].Label == "Music volume")
						volSliders[0].OnKeyDown(e);
					else if(menuItems[highlightedIndex].Label == "Effects volume")
						volSliders[1].OnKeyDown(e);
					break;
			}
		}


		/// <summary>
		/// Handles key-up events.
		/// </summary>
		/// <param name="e">The key-up event arguments.</param>
		public override void OnKeyUp(System.Windows.Forms.KeyEventArgs e)
		{
			// Fullscreen has no key-up action, so only the sliders and the resolution box receive
			// arrow releases.
			if(e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
			{
				if(menuItems[highlightedIndex].Label == "Music volume")
					volSliders[0].OnKeyUp(e);
				else if(menuItems[highlightedIndex].Label == "Effects volume")
					volSliders[1].OnKeyUp(e);
				else if(menuItems[highlightedIndex].Label == "Screen resolution")
					resolutionBox.OnKeyUp(e);
			}
		}


		/// <summary>
		/// Handles mouse-up events.
		/// </summary>
		/// <param name="e">The mouse-up event arguments.</param>
		public override void OnMouseUp(MouseEventArgs e)
		{
			// Handle left click.
			if(e.Button != MouseButtons.Left)
				return;

			// Every slider and the box get the release, with no hit test done here.
			for(int i = 0; i < volSliders.Length; ++i)
				volSliders[i].OnMouseUp(e);

			resolutionBox.OnMouseUp(e);
		}


		/// <summary>
		/// Handles mouse-down events.
		/// </summary>
		/// <param name="e">The mouse-down event arguments.</param>
		public override void OnMouseDown(MouseEventArgs e)
		{
			// Handle left click.
			if(e.Button != MouseButtons.Left)
				return;
			
			for(int i = 0; i < volSliders.Length; ++i)
			{
				if(volSliders[i].OnMouseDown(e))
				{
					// Maps a hit slider to its menu row: effects to row 3 and music to row 2.
					this.highlightedIndex = (volSliders[i].WidgetID == (int)WidgetID.FXVOLSLIDER) ? 3 : 2;
					HighlightMenu();
					return;
				}
			}

			if(resolutionBox.OnMouseDown(e))
			{
				this.highlightedIndex = 0;
				HighlightMenu();
				return;
			}

			int j;

			for(j = 0; j < menuItems.Length; ++j)
			{
				// OnMouseMove serves here as a hit test on the label's box. A click on the
				// "Fullscreen" label (j == 1) only highlights it; the Yes/No choices below do the
				// toggling.
				if(menuItems[j].OnMouseMove(e))
				{
					highlightedIndex = j;
					HighlightMenu();

					// Don't handle the fullscreen variable.
					if(j != 1)
						HandleMenuSelection();

					return;
				}
			}

			// Fullscreen variables.
			for(j = 0; j < fullscreenVars.Length; ++j)
			{
				if(fullscreenVars[j].OnMouseMove(e))
				{
					highlightedIndex = 1;
					HighlightMenu();
					bool windowed = gameForm.CurrentSettings.PresentParameters.Windowed;
					// "No" means windowed. The mode toggles only when the clicked choice differs
					// from the current one, so clicking the active choice does nothing.
					bool wantWindowed = fullscreenVars[j].Label == "No";
					if(windowed != wantWindowed)
					{
						ToggleFullscreen();
					}
					return;
				}
			}
		}


		/// <summary>
		/// Handles mouse-move events.
		/// </summary>
		/// <param name="e">The mouse-move event arguments.</param>
		public override void OnMouseMove(MouseEventArgs e)
		{
			// Hovering checks sliders, then the resolution box, then labels, then the Yes/No pair;
			// the first hit moves the highlight and nothing is selected.
			for(int i = 0; i < volSliders.Length; ++i)
			{
				if(volSliders[i].OnMouseMove(e))
				{
					this.highlightedIndex = (volSliders[i].WidgetID == (int)WidgetID.FXVOLSLIDER) ? 3 : 2;
					HighlightMenu();
					return;
				}
			}

			if(resolutionBox.OnMouseMove(e))
			{
				this.highlightedIndex = 0;
				HighlightMenu();
				return;
			}

			// Find hitten item.
			for(int i = 0; i < menuItems.Length; ++i)
			{
				if(menuItems[i].OnMouseMove(e))
				{
					highlightedIndex = i;
					HighlightMenu();
					return;
				}
			}

			// Fullscreen variables.
			for(int i = 0; i < fullscreenVars.Length; ++i)
			{
				if(fullscreenVars[i].OnMouseMove(e))
				{
					highlightedIndex = 1;
					HighlightMenu();
					return;
				}
			}
		}


		/// <summary>
		/// Sets up required values from widgets.
		/// </summary>
		/// <param name="widgetID">The unique widget id.</param>
		/// <param name="data">Value(s) to modify in the screen-state.</param>
		public override void OnWidget(int widgetID, object data)
		{
			// Handle unique widget id.
			switch((WidgetID)widgetID)
			{
				case WidgetID.FXVOLSLIDER:
					// The slider value is converted to an int and stored on the game form.
					gameForm.EffectsVolume = Convert.ToInt32(data);
					break;
				case WidgetID.MUSICVOLSLIDER:
					gameForm.MusicVolume = Convert.ToInt32(data);
					break;
				case WidgetID.RESOLUTIONBOX:
					// Data should be a Size object.
					Size newSize = (Size)data;

					// Setup new settings.
					GraphicsSettings settings = gameForm.CurrentSettings;
					settings.WindowSize = newSize;
					settings.PresentParameters.BackBufferWidth = newSize.Width;
					settings.PresentParameters.BackBufferHeight = newSize.Height;
					// Both window size and back buffer take the chosen size, and the result is
					// handed to the form through NewSettings.
					gameForm.NewSettings = settings;
					break;
			}
		}


		private void HandleMenuSelection()
		{
			switch(menuItems[highlightedIndex].Label)
			{
				case "Back":
					WriteToIniSettings();
					saveAndExit = true;
					break;
				case "Controls configuration":
					// A fresh controls screen is created on each selection and returned by the
					// next OnGameProcessing.
					nextGameState = new ControlConfigurationScreen(gameForm);
					break;
				case "Fullscreen":
					ToggleFullscreen();
					break;
			}
		}


		/// <summary>
		/// Fullscreen toggling method.
		/// </summary>
		private void ToggleFullscreen()
		{
			Size clientSize = gameForm.ClientSize;

			GraphicsSettings settings = gameForm.CurrentSettings;

			// Keep the current client size for the new mode.
			if(settings.PresentParameters.Windowed)
			{
				// Leaving windowed mode sets the fullscreen back buffer to the current client
				// size; leaving fullscreen sets the window to it. Either way the resolution
				// carries over.
				settings.PresentParameters.BackBufferWidth = clientSize.Width;
				settings.PresentParameters.BackBufferHeight = clientSize.Height;
			}
			else
				settings.WindowSize = clientSize;

			settings.PresentParameters.Windowed = !settings.PresentParameters.Windowed;
			gameForm.NewSettings = settings;

			// Dirty fullscreen vars.
			BuildFullscreenVars();
		}


		/// <summary>
		/// Writes to the ini file the uptodated configurations.
		/// </summary>
		private void WriteToIniSettings()
		{
			IConfigSource config = Wormings.Settings;
			IConfig settings = config.Configs["Settings"];
			// Writes window size, windowed flag and both volumes to the Settings section, then
			// saves the whole config source.
			settings.Set("ScreenWidth", gameForm.CurrentSettings.WindowSize.Width);
			settings.Set("ScreenHeight", gameForm.CurrentSettings.WindowSize.Height);
			settings.Set("Windowed", gameForm.CurrentSettings.PresentParameters.Windowed);
			settings.Set("MusicVolume", gameForm.MusicVolume);
			settings.Set("EffectsVolume", gameForm.EffectsVolume);
			config.Save();
		}
	}
}
