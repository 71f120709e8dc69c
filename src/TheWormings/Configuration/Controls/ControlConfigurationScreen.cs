/*
 * A game state screen that lists the key bindings in a ControlListBox under a title and above a
 * Save/Cancel menu, all drawn over a stretched background image. Initialize reads file names and
 * font sizes from Wormings.Settings and creates both fonts and the list, so it has to run before
 * OnCreateDevice, which calls into them with no null checks. The device callbacks forward to the
 * fonts, the list and the sprite, and OnResetDevice also rebuilds the background surface and the
 * title and menu strings. Each input either moves the menu highlight, ends the screen through
 * finishedConf, or goes to the list. OnGameProcessing turns finishedConf into a single pop
 * request.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using TheWormings;

namespace TheWormings
{
	public class ControlConfigurationScreen : GameState
	{
		/// <summary>
		/// Identifier handed to the ControlListBox constructor in Initialize.
		/// </summary>
		enum WidgetID
		{
			ControlListId = 0
		}
		
		readonly String title = "CONTROLS LIST";
		
		/// <summary>
		/// Index 0 is Save and index 1 is Cancel; the same indices are used for menuBoundingBoxes
		/// and for the highlight chosen from saveHighlight.
		/// </summary>
		readonly String[] menuLabels = { "Save", "Cancel" };
		
		readonly ColorValue menuSaveColor = ColorValue.FromColor( Color.Red );
		readonly ColorValue menuCancelColor = ColorValue.FromColor( Color.Orange );
		readonly ColorValue titleColor = ColorValue.FromColor( Color.PaleGreen );
		readonly ColorValue highlightColor = ColorValue.FromColor( Color.Yellow );
		
		/// <summary>
		/// Filled by BuildMenu and used for hit tests in OnMouseDown and OnMouseMove, where box 0
		/// is always tested before box 1.
		/// </summary>
		RectangleF[] menuBoundingBoxes = new RectangleF[ 2 ];
		
		/// <summary>
		/// The title's top edge sits at the screen height divided by this, e.g. 768 / 16 = 48
		/// pixels.
		/// </summary>
		const int TITLE_DISTANCE_FACTOR = 16;
		
		Wormings    gameForm;
		BitmapFont   titleFont;
		private String   backgroundFile;
		private Surface                backgroundSurface;
		private ImageInformation       backgroundInformation;
		/// <summary>
		/// Each triple comes from the OptionsScreenFontConfig section; a screen width of exactly
		/// 1366 picks the max size, exactly 1024 the medium size, and any other width the min size.
		/// </summary>
		float  titleMinSize, titleMaxSize, titleMediumSize;
		float  menuMinSize, menuMaxSize, menuMediumSize;
		
		BitmapFont   menuFont;
		/// <summary>
		/// Top of the Save/Cancel row, set once in Initialize from the list's bottom edge.
		/// </summary>
		int            menuY;
		/// <summary>
		/// true highlights Save (index 0) and false highlights Cancel (index 1); the arrow keys
		/// toggle it, and mouse hover or a click sets it.
		/// </summary>
		bool           saveHighlight = true;
		
		Microsoft.DirectX.Direct3D.Sprite spriteBatch;
		
		ControlListBox controlList;
		
		/// <summary>
		/// Set by Save, Cancel or Escape, then read and cleared by the next OnGameProcessing call.
		/// </summary>
		bool  finishedConf = false;
		
		public ControlConfigurationScreen( Wormings w )
			: base() {
			gameForm = w;
		
		}	//end-ControlConfigurationScreen-constructor
		
		public override void OnCreateDevice( Microsoft.DirectX.Direct3D.Device graphicsDevice )
		{	//Create fonts:
			// controlList and both fonts are created in Initialize, so this throws if Initialize
			// has not run yet.
			controlList.OnCreateDevice( graphicsDevice );
			
			titleFont.OnCreateDevice( graphicsDevice );
			menuFont.OnCreateDevice( graphicsDevice );
			// A new sprite per device; OnDestroyDevice disposes it, and OnLostDevice skips it once
			// it is disposed.
			spriteBatch = new Microsoft.DirectX.Direct3D.Sprite( graphicsDevice );
		}	//end-OnCreateDevice
		
		public override void OnDestroyDevice()
		{
			if ( titleFont != null )
				titleFont.OnDestroyDevice();
			if ( menuFont != null )
				menuFont.OnDestroyDevice();
			
			controlList.OnDestroyDevice();
			
			if ( spriteBatch != null )
				spriteBatch.Dispose();
			
		}	//end-OnDestroyDevice
		
		public override void OnResetDevice( Microsoft.DirectX.Direct3D.Device graphicsDevice )
		{
			// The background lives in the Default pool, so OnLostDevice releases it and it has to
			// be created again here after every reset.
			if ( backgroundSurface != null )
		        backgroundSurface.Dispose();
		    
		    // Width, height and format come from backgroundInformation, read from the image file
		    // in Initialize; the file's pixels are then loaded into the new surface.
		    backgroundSurface = graphicsDevice.CreateOffscreenPlainSurface(
		        backgroundInformation.Width,
		        backgroundInformation.Height,
		        backgroundInformation.Format,
		        Microsoft.DirectX.Direct3D.Pool.Default );
		    //Now that we have a valid surface to save the background texture data in, read in
		    //the texture daa from disk and save it to our surface:
		        Microsoft.DirectX.Direct3D.SurfaceLoader.FromFile( backgroundSurface,
		        													   backgroundFile,
		                                                           Microsoft.DirectX.Direct3D.Filter.Linear,
		                                                           0 );
			
			if ( titleFont != null )
				titleFont.OnResetDevice( graphicsDevice );
			
			if ( menuFont != null )
				menuFont.OnResetDevice( graphicsDevice );
			
			// Title and menu strings are laid out again against the current ScreenSize after the
			// fonts have been reset.
			BuildTitle();
			BuildMenu();
			
			controlList.OnResetDevice( graphicsDevice );
			
			if ( spriteBatch != null )
				spriteBatch.OnResetDevice();
			
		}	//end-OnResetDevice
		
		void BuildTitle()
		{
			titleFont.ClearStrings();
			
			Size   sSize = gameForm.ScreenSize;
			// Picks the title size from the screen width by the rule given at the size fields,
			// e.g. a 1024-wide screen uses titleMediumSize.
			float  size = (sSize.Width == 1366)? titleMaxSize : (sSize.Width == 1024)? titleMediumSize : titleMinSize;
			// The width allows one size unit per character: the 13-character title at size 40
			// gives 520, which is centred at x = (1024 - 520) / 2 = 252 on a 1024-wide screen.
			int    titleWidth = (int )( title.Length * size );
			int	 space = 20;
			
			// The box starts at height / TITLE_DISTANCE_FACTOR and is 20 pixels taller than the
			// font size.
			titleFont.AddString( title, new RectangleF( ( sSize.Width - titleWidth ) / 2, sSize.Height / TITLE_DISTANCE_FACTOR, titleWidth, size + space ), BitmapFont.Align.Center, size, titleColor, true );
		}	//end-BuildTitle
		
		void BuildMenu()
		{
			Size   sSize = gameForm.ScreenSize;
			float  size = (sSize.Width == 1366)? menuMaxSize : (sSize.Width == 1024)? menuMediumSize : menuMinSize;
			
			menuFont.ClearStrings();
			
			// Spacing is 0.8 size units per character of both labels: with 4 + 6 characters and
			// size 20 it is 160, so on a 1024-wide screen the Save box starts at 1024 - 160 + 20 =
			// 884 and is 4 * 20 - 20 = 60 wide.
			float  spacing = ( menuLabels[ 0 ].Length + menuLabels[ 1 ].Length ) * size * 0.8f;
			float  additionalSpacing = 20f;
			
			menuBoundingBoxes[ 0 ] = new RectangleF( sSize.Width - spacing + additionalSpacing, menuY, ( menuLabels[ 0 ].Length * size ) - additionalSpacing, size );
			// Cancel ends 5 pixels from the right screen edge: at size 20 it is 120 wide and
			// starts at 1024 - 120 - 5 = 899.
			menuBoundingBoxes[ 1 ] = new RectangleF(  sSize.Width - ( menuLabels[ 1 ].Length * size ) -5, menuY, ( menuLabels[ 1 ].Length * size ), size ); 
			
			menuFont.AddString( menuLabels[ 0 ], menuBoundingBoxes[ 0 ], BitmapFont.Align.Right, size, menuSaveColor, true );
			menuFont.AddString( menuLabels[ 1 ], menuBoundingBoxes[ 1 ], BitmapFont.Align.Right, size, menuCancelColor, true );
			
			// The highlight is a second copy of the selected label in highlightColor, placed in a
			// box shifted 2 pixels right and down from the label's own box.
			int  highlight = saveHighlight? 0 : 1;
			RectangleF  highlightBox = new RectangleF( menuBoundingBoxes[ highlight ].X + 2, menuBoundingBoxes[ highlight ].Y + 2, menuBoundingBoxes[ highlight ].Width, menuBoundingBoxes[ highlight ].Height );
			
			menuFont.AddString( menuLabels[ highlight ], highlightBox, BitmapFont.Align.Right, size, highlightColor, true );
		}	//end-BuildMenu
		
		public override void OnLostDevice()
		{
			//Clean background surface:
			if ( backgroundSurface != null )
			{
				// Set to null so OnRenderFrame skips the background until OnResetDevice creates a
				// new surface.
				backgroundSurface.Dispose();
				backgroundSurface = null;
			}
			
			//Destroy fonts:
			if ( titleFont != null )
				titleFont.OnLostDevice();
			if ( menuFont != null )
				menuFont.OnLostDevice();
			
			controlList.OnLostDevice();
			
			// The Disposed check covers a sprite that OnDestroyDevice has already disposed.
			if ( spriteBatch != null && !spriteBatch.Disposed )
				spriteBatch.OnLostDevice();
			
		}	//end-OnLostDevice
		
		public override void Initialize()
		{
			Nini.Config.IConfigSource  source = Wormings.Settings;
			
			source.ExpandKeyValues();
			
			// Background and font files come from the Resources section, and the font sizes from
			// OptionsScreenFontConfig.
			backgroundFile = source.Configs[ "Resources" ].Get( "MenuBackground" );
			// Only the image's size and format are needed now; its pixels are loaded into a
			// surface in OnResetDevice.
			backgroundInformation = TextureLoader.ImageInformationFromFile( backgroundFile );
			
			//Create fonts:
			
			String  titleFontFile = source.Configs[ "Resources" ].Get( "TitleFontFile" );
			String  titleFontTexture = source.Configs[ "Resources" ].Get( "TitleFontTexture" );
			
			titleFont = new BitmapFont( titleFontFile, titleFontTexture );
			titleMinSize = source.Configs[ "OptionsScreenFontConfig" ].GetFloat( "TitleMinSize" );
			titleMediumSize = source.Configs[ "OptionsScreenFontConfig" ].GetFloat( "TitleMediumSize" );
			titleMaxSize = source.Configs[ "OptionsScreenFontConfig" ].GetFloat( "TitleMaxSize" );
			
			String  menuFontFile = source.Configs[ "Resources" ].Get( "MenuFontFile" );
			String  menuFontTexture = source.Configs[ "Resources" ].Get( "MenuFontTexture" );
			
			menuFont = new BitmapFont( menuFontFile, menuFontTexture );
			menuMinSize = source.Configs[ "OptionsScreenFontConfig" ].GetFloat( "MenuMinSize" );
			menuMediumSize = source.Configs[ "OptionsScreenFontConfig" ].GetFloat( "MenuMediumSize" );
			menuMaxSize = source.Configs[ "OptionsScreenFontConfig" ].GetFloat( "MenuMaxSize" );
			
			
			// The list starts 5 pixels from the left edge and is as wide as the screen less 5
			// pixels on each side.
			int nextX = 5;
			int space = 5;
			
			Size  sSize = gameForm.ScreenSize;
			
			// The list's top Y is the title size, truncated to an int, times 1.77 and truncated
			// again; e.g. a size of 30 gives 53.
			int  titleFontSize = (int )( ( sSize.Width == 1366)? titleMaxSize : ( sSize.Width == 1024)? titleMediumSize : titleMinSize );
			titleFontSize = (int )( titleFontSize * 1.77f );
			
			float  menuFontSize = ( sSize.Width == 1366)? menuMaxSize : ( sSize.Width == 1024)? menuMediumSize : menuMinSize;
			// The list height is what is left after that top offset, a 5-pixel gap and three menu
			// font sizes: on a 768-high screen with top 53 and menu size 20 it is 768 - 53 - 5 -
			// 60 = 650.
			controlList = new ControlListBox( this, (int)WidgetID.ControlListId, new Point( nextX, titleFontSize ), sSize.Width - ( space * 2 ), ( int )( sSize.Height - titleFontSize - space - menuFontSize * 3 ), gameForm.GameKeysMap );
			// The menu row sits one menu font size below the list and uses the list's own Position
			// and Height after construction.
			menuY = ( int )( controlList.Position.Y + controlList.Height + menuFontSize );
			
			// Built here as well, so the strings exist before the first reset; OnResetDevice
			// builds them again.
			BuildTitle();
			BuildMenu();
		}	//end-Initialize
		
		public override void OnRenderFrame( Microsoft.DirectX.Direct3D.Device graphicsDevice, float elapsedTime )
		{	//Draw the frame state:
			graphicsDevice.Clear( ClearFlags.Target, System.Drawing.Color.Black, 1.0f, 0 );
			
			// Sets fixed states for the frame: texture colour as the first argument of stage 0,
			// with lighting and alpha blending off.
			graphicsDevice.TextureState[ 0 ].ColorArgument1 = TextureArgument.TextureColor;
			graphicsDevice.SetRenderState( RenderStates.Lighting, false );
			graphicsDevice.SetRenderState( RenderStates.AlphaBlendEnable, false );
			
			graphicsDevice.BeginScene();
			
			// backgroundSurface is null between OnLostDevice and OnResetDevice; in that span the
			// frame shows only the black clear colour behind the text.
			if ( backgroundSurface != null )
			{
				Surface  surface = graphicsDevice.GetBackBuffer( 0, 0, BackBufferType.Mono );
				
		        // Copies the whole image onto the back buffer, stretched to the back buffer's full
		        // size with no filtering.
		        graphicsDevice.StretchRectangle( backgroundSurface,
		                                         new Rectangle( 0, 0, backgroundInformation.Width, backgroundInformation.Height),
		                                         surface,
		                                         new Rectangle( 0, 0,
		                                                        graphicsDevice.PresentationParameters.BackBufferWidth,
		                                                        graphicsDevice.PresentationParameters.BackBufferHeight),
		                                         TextureFilter.None);
		
		        // Releases the back buffer reference obtained above.
		        surface.Dispose();
			}	//end-if
			
			menuFont.Render( graphicsDevice );
			titleFont.Render( graphicsDevice );
			
			controlList.Draw( graphicsDevice, spriteBatch );
			
			graphicsDevice.EndScene();
			graphicsDevice.Present();
		}	//end-OnRenderFrame
		
		public override StackUpdate OnGameProcessing( float elapsedTime )
		{
			// finishedConf is reported once and then cleared, so the pop request is not repeated
			// on the next frame; no new state is supplied.
			StackUpdate  update = new StackUpdate();
			
			update.PopCurrentState = finishedConf;
			finishedConf = false;
			update.NewState = null;
			return update;
		}	//end-OnGameProcessing
		
		public override void OnMouseDoubleClick( System.Windows.Forms.MouseEventArgs e )
		{
		    //Passa il doppio click alla lista di widget:
			controlList.OnMouseDoubleClick( e );
		}	//end-OnMouseDoubleClick
		
		public override void OnMouseDown( System.Windows.Forms.MouseEventArgs e )
		{	//Controllo se è stato cliccato su qualche menu:
			// Save is tested before Cancel, and a click outside both boxes goes to the list.
			if ( menuBoundingBoxes[ 0 ].Contains( e.Location ) )
			{	//Il menu Save è stato selezionato.
				saveHighlight = true;
                BuildMenu();   
				// The list's current bindings are saved before the game reloads its key map; on
				// this screen, saving happens only here.
				controlList.saveCurrentConfig();
				gameForm.ReloadGameKeyMap();
				finishedConf = true;
			}	//end-if
			else if ( menuBoundingBoxes[ 1 ].Contains( e.Location ) )
			{	//Il menu Cancel è stato selezionato.
				// Cancel only moves the highlight and finishes the screen; nothing is saved.
				saveHighlight = false;
				BuildMenu();
				finishedConf = true;
			}	//end-else-if
			else
			{	//Passa il mouse down alla lista di widget:
				controlList.OnMouseDown( e );
			}	//end-else
		}	//end-OnMouseDown
		
		public override void OnKeyDown( System.Windows.Forms.KeyEventArgs e )
		{
			// While the list is waiting for a key, every key goes to the list, Escape and the
			// arrows included, and the menu ignores it.
			if ( controlList.WaitingForInput )
			{
				controlList.OnKeyDown( e );
				return ;
			}	//end-if
			
			switch ( e.KeyCode )
			{
				// With only two entries, Left and Right both toggle between Save and Cancel.
				case Keys.Left:
				case Keys.Right:
					saveHighlight = !saveHighlight;
					BuildMenu();
				break;
				case Keys.Up:
				case Keys.Down:
				// Up, Down and Return go to the list, so Return does not activate the highlighted
				// menu entry.
				case Keys.Return:	//Passa l'input alla lista di widget:
					controlList.OnKeyDown( e );
                    break;
                // Escape finishes without saving, like Cancel, but leaves the highlight as it is.
                case Keys.Escape:
					finishedConf = true;
				break;
			}	//end-switch
		}	//end-OnKeyDown
		
		public override void OnMouseWheel( System.Windows.Forms.MouseEventArgs e )
		{	//Passo il wheel alla controlslist:
			controlList.OnMouseWheel( e );
		}	//end-OnMouseWheel
		
		public override void OnMouseUp( System.Windows.Forms.MouseEventArgs e )
		{   //Passo il mouse up alla controlslist:
			controlList.OnMouseUp( e );
		}	//end-OnMouseUp
		
		public override void OnMouseMove( System.Windows.Forms.MouseEventArgs e )
		{	//Controllo se è stato mosso su qualche menu:
			// Hovering over a menu box changes the highlight, and mouse moves over the menu are
			// not passed to the list.
			if ( menuBoundingBoxes[ 0 ].Contains( e.Location ) )
			{
				saveHighlight = true;
				BuildMenu();
			}	//end-if
			else if ( menuBoundingBoxes[ 1 ].Contains( e.Location ) )
			{
				saveHighlight = false;
				BuildMenu();
			}	//end-else-if
			else
			{	//Passa il mouse move alla lista di widget:
				controlList.OnMouseMove( e );
			}	//end-else
		}	//end-OnMouseMove
	}
}
