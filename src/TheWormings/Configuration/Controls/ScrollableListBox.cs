/*
 * An abstract list widget that draws rows of text with a BitmapFont inside a framed box, with a
 * scroll bar and up/down arrows on its right edge taken from a scrollbar texture. Subclasses
 * supply BuildText, which this class calls after a scroll step and after a device reset to lay out
 * the rows starting at visibleLowerIndex. GenBoundingBox trims the height to whole rows,
 * CalcBarLength derives the bar geometry from the height and totalRows, and genHotspots turns that
 * geometry into hit and draw rectangles. So totalRows must be set before CalcBarLength, and
 * CalcBarLength must run before genHotspots. Dragging and the mouse wheel move the bar through
 * UpdateBarPosition, which clamps it and reports whether it moved; visibleLowerIndex changes only
 * when it did.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace TheWormings
{
	public abstract class ScrollableListBox : Widget
	{
		/// <summary>
		/// Side of one cell in the scrollbar texture: column 0 holds the normal images and column 1
		/// the highlighted ones, row 0 the bar and row 1 the arrow.
		/// </summary>
		protected readonly int scrollbarSquaresDim = 32;
		
	    protected int                 currentSelection;
	    /// <summary>
	    /// Index of the first row shown; dragging and the wheel shift it by whole rows.
	    /// </summary>
	    protected int                 visibleLowerIndex;
	    /// <summary>
	    /// Draw rectangles for the bar and the arrows, indexed by ScrollDrawIndex and filled in
	    /// genHotspots and UpdateBarPosition.
	    /// </summary>
	    protected RectangleF[]        scrollDrawBoxes;
	    
		protected Texture       scrollbarTexture;
		protected string        scrollbarFile;
		
		protected ColorValue    valueColor;
		
		protected float  barLength;
		/// <summary>
		/// X is the centre line of the bar column (right edge, less the border, less half a bar
		/// width), and Y is the bar's top within the track. That Y is measured without the up
		/// arrow; hotspots and draw boxes add it back as barWidth.
		/// </summary>
		protected PointF absoluteBarPosition;
		protected float  barWidth;
		/// <summary>
		/// Mouse Y at the last drag step, used as the reference for the next OnMouseMove delta.
		/// </summary>
		protected float  scrollPoint;
		
		protected bool   barIsHighlighted;
		protected bool   upArrowIsHighlighted;
		protected bool   downArrowIsHighlighted;
		/// <summary>
		/// While true, OnMouseMove drags the bar; OnMouseUp clears it.
		/// </summary>
		protected bool   scrolling;
		
		/// <summary>
		/// Range for the bar's Y: from the inner top edge down to the bottom edge less two bar
		/// widths, which leaves room for the two arrow squares.
		/// </summary>
		protected int    lowerScrollYBound;
		protected int    higherScrollYBound;
		
		protected Color  bordersColor = Color.DarkBlue;
		protected float  borderThickness = 3;
		protected float  innerBorderThickness = 1;
		protected Color  innerBorderColor = Color.PaleTurquoise;
		// Distance from the box's corner to the text of the first row, for drawing and for clicks.
		protected int    TextPadding { get { return ( int )Math.Ceiling( borderThickness * 2.2f ); } }
		
		/// <summary>
		/// Rows that fit in the height and rows in the whole list; the bar's share of the track is
		/// their ratio.
		/// </summary>
		protected int    visibleRows;
		protected int    totalRows;
		
	    /// <summary>
	    /// barUnit is the track length per row in pixels; scrollRemainder keeps the part of a drag
	    /// smaller than one unit for the next move.
	    /// </summary>
	    protected float  barUnit;
	    protected float  scrollRemainder;
	    
	    protected abstract void BuildText();
	    
	    public override void Initialize()
	    {
	    	Nini.Config.IConfigSource  source = Wormings.Settings;
	    	
	    	source.ExpandKeyValues();
	    	
	    	scrollbarFile = source.Configs[ "WidgetsConfig" ].Get( "ScrollableListBoxScrollbarFile" );
	        labelHAlignment = BitmapFont.Align.Left;
	        labelColor = ColorValue.FromColor( Color.LightCoral );
	        valueColor = ColorValue.FromColor( Color.Yellow );
	        
	        // A widget narrower than 1000 pixels gets a 16-pixel bar, and a wider one a 20-pixel
	        // bar.
	        barWidth = (width < 1000)? 16 : 20;
	        
	        labelMinSize = source.Configs[ "WidgetsConfig" ].GetFloat( "ScrollableListBoxTextMinSize" );
	        labelMediumSize = source.Configs[ "WidgetsConfig" ].GetFloat( "ScrollableListBoxTextMediumSize" );
	        labelMaxSize = source.Configs[ "WidgetsConfig" ].GetFloat( "ScrollableListBoxTextMaxSize" );
	        // Text size follows the widget height: min under 600, medium under 700, otherwise max.
	        currentLabelSize = ( height < 600 )? labelMinSize : ( height < 700 )? labelMediumSize : labelMaxSize;
	        
			String  fontFile = source.Configs[ "WidgetsConfig" ].Get( "ScrollableListBoxFontFile" );
			String  fontTexture = source.Configs[ "WidgetsConfig" ].Get( "ScrollableListBoxFontTexture" );
			
			font = new BitmapFont( fontFile, fontTexture );
	    }	//end-Initialize
		
		/// <summary>
		/// Visualizza il widget sullo schermo.
		/// </summary>
		/// <param name="graphicsDevice">Il device dove disegnare.</param>
		/// <param name="batchSprite">Lo sprite usato per disegnare l'arrow e la barra di scorrimento</param>
		public override void Draw( Microsoft.DirectX.Direct3D.Device graphicsDevice, Microsoft.DirectX.Direct3D.Sprite batchSprite )
		{	//Disegno la scroll bar:
            batchSprite.Begin(  Microsoft.DirectX.Direct3D.SpriteFlags.AlphaBlend );
            // The bar uses cell (0,0), or (32,0) when highlighted; both arrows use row 1, in
            // column 1 when highlighted.
            Rectangle barRec = barIsHighlighted? new Rectangle( scrollbarSquaresDim, 0, scrollbarSquaresDim, scrollbarSquaresDim ) : new Rectangle( 0, 0, scrollbarSquaresDim, scrollbarSquaresDim );
            Rectangle upArrowRec = (upArrowIsHighlighted)? new Rectangle( scrollbarSquaresDim, scrollbarSquaresDim, scrollbarSquaresDim, scrollbarSquaresDim ) : new Rectangle( 0, scrollbarSquaresDim, scrollbarSquaresDim, scrollbarSquaresDim );
            Rectangle downArrowRec = (downArrowIsHighlighted)? new Rectangle( scrollbarSquaresDim, scrollbarSquaresDim, scrollbarSquaresDim, scrollbarSquaresDim ) : new Rectangle( 0, scrollbarSquaresDim, scrollbarSquaresDim, scrollbarSquaresDim );
            PointF   center = new PointF( scrollbarSquaresDim / 2, scrollbarSquaresDim / 2 );
            
            batchSprite.Draw2D( scrollbarTexture, barRec, scrollDrawBoxes[ (int)ScrollDrawIndex.bar ].Size, center, 0, scrollDrawBoxes[ (int)ScrollDrawIndex.bar ].Location, Color.White );
            // The up arrow reuses the arrow cell and is rotated by pi radians about the cell's
            // centre.
            batchSprite.Draw2D( scrollbarTexture, upArrowRec, scrollDrawBoxes[ (int)ScrollDrawIndex.upArrow ].Size, center, ( float )Math.PI, scrollDrawBoxes[ (int)ScrollDrawIndex.upArrow ].Location, Color.White );
            batchSprite.Draw2D( scrollbarTexture, downArrowRec, scrollDrawBoxes[ (int)ScrollDrawIndex.downArrow ].Size, center, 0, scrollDrawBoxes[ (int)ScrollDrawIndex.downArrow ].Location, Color.White );
            batchSprite.End();
            
            using ( Microsoft.DirectX.Direct3D.Line  line = new Microsoft.DirectX.Direct3D.Line( graphicsDevice ) )
            {
            	// numLine is the number of row separators plus one. With 30 rows and 10 visible it
            	// is 11: i from 0 to 9 draws ten separators, i = 10 the vertical line left of the
            	// bar, and i = 11 the outer border. With 3 rows it is 4.
            	int  numLine = ( totalRows > visibleRows )? visibleRows + 1 : totalRows + 1;
            	
            	line.Antialias = false;
            	line.Width = innerBorderThickness;
            	
            	for ( int i = 0; i <= numLine; i ++ )
            	{
            		// Only the last pass, the outer border, uses bordersColor.
            		Color  lineColor = ( i == numLine )? bordersColor : innerBorderColor;
            		Vector2[]  vertices;
            		
            		if ( i < numLine - 1 )
            		{	//Righe tutte uguali che formano l'interno:
            			// Separator i lies under row i, (i + 1) text heights below the top border,
            			// and runs from the left border to the bar column.
            			vertices = new Vector2[ 2 ] { new Vector2( position.X + borderThickness, position.Y + borderThickness + ( currentLabelSize * ( i + 1 ) ) ),
            				new Vector2( position.X + boundingBox.Width - borderThickness - barWidth, position.Y + borderThickness + ( currentLabelSize * ( i + 1 ) ) ) }; 
            		}	//end-if
            		else if ( i == numLine - 1 )
            		{	//La riga da dove inizia il box della barra di scorrimento:
            			vertices = new Vector2[ 2 ] { new Vector2( position.X + boundingBox.Width - borderThickness - barWidth, position.Y + borderThickness ),
            				new Vector2( position.X + boundingBox.Width - borderThickness - barWidth, position.Y + boundingBox.Height - borderThickness ) };
            		}	//end-else-if
            		else
            		{	//La riga corrispondente al bordo esterno:
   			            vertices = new Vector2[ 5 ] { new Vector2( boundingBox.X + borderThickness, boundingBox.Y + borderThickness ),
            				new Vector2( boundingBox.X + boundingBox.Width - borderThickness, boundingBox.Y + borderThickness ),
            				new Vector2( boundingBox.X + boundingBox.Width - borderThickness, boundingBox.Y + boundingBox.Height - borderThickness ),
            				new Vector2( boundingBox.X + borderThickness, boundingBox.Y + boundingBox.Height - borderThickness ),
            				new Vector2( boundingBox.X + borderThickness, boundingBox.Y + borderThickness ) };
            		}	//end-else
			            
            		// The wider pen is set only on the last pass, so every inner line keeps
            		// innerBorderThickness; the Line object is created anew on each Draw.
            		if ( i == numLine )
            			line.Width = borderThickness;
            		
            		line.Begin();
            		line.Draw( vertices, lineColor );
            		line.End();
            	}	//end-for
            }	//end-using
            
            // Text is rendered after the sprites and the lines.
            font.Render( graphicsDevice );
		}	//end-Draw
		
		public override void OnCreateDevice( Microsoft.DirectX.Direct3D.Device graphicsDevice ) {
			font.OnCreateDevice( graphicsDevice );
		    // The texture is created per device and disposed in OnDestroyDevice; OnLostDevice and
		    // OnResetDevice leave it alone.
		    scrollbarTexture = TextureLoader.FromFile( graphicsDevice, scrollbarFile );
		}	//end-OnCreateDevice
		
		public override void OnDestroyDevice() {
		    if ( font != null )
		    	font.OnDestroyDevice();
			if ( scrollbarTexture != null )
                scrollbarTexture.Dispose();
            }	//end-OnDestroyDevice
		
		public override void OnResetDevice( Microsoft.DirectX.Direct3D.Device graphicsDevice ) {
			if ( font != null )
				font.OnResetDevice( graphicsDevice );
			
			// Rebuilds the rows through the subclass once the font has been reset.
			BuildText();
		}	//end-OnResetDevice
		
		public override void OnLostDevice() {
        	if ( font != null )
            	font.OnLostDevice();
        }	//end-OnLostDevice
		
		protected override void GenBoundingBox()
	    {	//Calcolo il numero di righe che posso visualizzare
			// Trims the height to whole rows plus borders before the base class builds the box: a
			// height of 650 with text size 20 gives 32 rows and a new height of 640 + 6 + 2 = 648.
			visibleRows = ( int )( height / currentLabelSize );
			//Sistemo l'altezza in base allo spazio utilizzabile:
			height = ( int )( ( visibleRows * currentLabelSize ) + ( borderThickness * 2 ) + ( innerBorderThickness * 2 ) );
	    	
	    	base.GenBoundingBox();
	    }	//end-GenBoundingBox
		
	    protected void genHotspots() {
	    	// The row area spans from the borders to the bar column, and its height is the widget
	    	// height less 3.7 border widths.
	    	hotspots[ (int)HotspotsIndex.voices ] = new RectangleF( position.X + borderThickness, position.Y +  borderThickness, width - barWidth - ( innerBorderThickness * 2 ) - borderThickness, height - ( borderThickness * 3.7f ) );
	    	// The bar's hit box is centred on the bar column and starts one barWidth below
	    	// absoluteBarPosition.Y, past the up arrow; its draw box is a further half bar length
	    	// lower.
	    	hotspots[ (int)HotspotsIndex.barSpace ] = new RectangleF( absoluteBarPosition.X - barWidth / 2, absoluteBarPosition.Y + barWidth, barWidth, barLength );
	    	scrollDrawBoxes[ (int)ScrollDrawIndex.bar ] = new RectangleF( absoluteBarPosition.X, absoluteBarPosition.Y + barLength / 2 + barWidth, barWidth, barLength );
	    	
	    	// Each arrow's draw box uses the column's centre as X, and its Y is half a barWidth
	    	// below the top of that arrow's hit square.
	    	hotspots[ (int)HotspotsIndex.upArrow ] = new RectangleF( absoluteBarPosition.X - barWidth / 2, position.Y +  borderThickness, barWidth, barWidth );
	    	scrollDrawBoxes[ (int)ScrollDrawIndex.upArrow ] = new RectangleF( absoluteBarPosition.X, position.Y + borderThickness + barWidth / 2, barWidth, barWidth );
	    	
	    	hotspots[ (int)HotspotsIndex.downArrow ] = new RectangleF( absoluteBarPosition.X - barWidth / 2, position.Y + height - borderThickness - barWidth, barWidth, barWidth );
	    	scrollDrawBoxes[ (int)ScrollDrawIndex.downArrow ] = new RectangleF( absoluteBarPosition.X, position.Y + height - borderThickness - (barWidth / 2), barWidth, barWidth );
	    	
	    	// The remaining track, right of the row area and between the two arrows.
	    	hotspots[ (int)HotspotsIndex.scrollRest ] = new RectangleF( hotspots[ (int)HotspotsIndex.voices ].Right, position.Y + borderThickness + barWidth, barWidth, height - borderThickness * 2 - barWidth * 2  );
	    }	//end-genHotspots
		
		protected void CalcBarLength()
		{	//Calcolo il numero di righe che posso visualizzare, in base all'altezza della finestra:
			// Same row count as in GenBoundingBox, taken from the current height.
			visibleRows = ( int )( height / currentLabelSize );
			//Calcolo la posizione della barra di scorrimento:
			absoluteBarPosition = new PointF( position.X + width - borderThickness - barWidth / 2, position.Y + borderThickness );
			//Calcolo i bound superiori e inferiori:
			lowerScrollYBound = ( int )( position.Y + borderThickness );
			// E.g. position.Y 53, height 648, border 3 and bar width 20 give bounds 56 and 53 +
			// 648 - 3 - 40 = 658, a 602-pixel track.
			higherScrollYBound = ( int )( position.Y + height - borderThickness - ( barWidth * 2 ) );
			
			//Aggiornamento barUnit per tenere in considerazione la nuova dimensione:
			barUnit = ( higherScrollYBound - lowerScrollYBound ) / ( float )totalRows;
			
			// When every row fits, the bar fills the whole track, so UpdateBarPosition can no
			// longer move it.
			if ( visibleRows >= totalRows )
			{	//Allora la barra occupa tutto lo spazio:
				barLength = higherScrollYBound - lowerScrollYBound;
			}	//end-if
			else
			{
				// Otherwise the bar takes the visible share of the track: 602 / 30 * 10 is about
				// 200.7 pixels.
				barLength = ( higherScrollYBound - lowerScrollYBound ) / ( float )totalRows * visibleRows;
			}	//end-else
		}	//end-CalcBarLength
		
		public override  bool  OnMouseUp( MouseEventArgs e )
		{
			// Releasing the button ends a drag and clears every highlight; returns false.
			scrolling = false;
			upArrowIsHighlighted = downArrowIsHighlighted = false;
			barIsHighlighted = false;
			
			return false;
		}	//end-OnMouseUp
		
		public override  bool  OnMouseMove( MouseEventArgs e )
		{
			if ( scrolling )
			{
				// The mouse Y is clamped to the track bounds, so dragging past an end stops moving
				// the reference point.
				int y = e.Location.Y;
				
				if ( y < lowerScrollYBound )
					y = lowerScrollYBound;
				if ( y > higherScrollYBound )
					y = higherScrollYBound;
				
				// Movement is applied in whole row units and the rest carried over. With barUnit
				// 20, a 27-pixel drag moves one unit and keeps 7; a further 15 pixels makes 22,
				// one more unit with 2 kept. Upward drags give negative units in the same way.
				float  tmpDelta = ( y - scrollPoint ) + scrollRemainder;
				int    barUnitNum = ( int )( tmpDelta / barUnit );
				float  delta = ( barUnitNum * barUnit );
				scrollRemainder = tmpDelta - delta;
				
				// The reference point follows the mouse even when the bar does not move.
				scrollPoint = y;
				
				// The list scrolls only if the bar actually moved.
				if ( UpdateBarPosition( delta ) )
				{
					visibleLowerIndex += barUnitNum;
					BuildText();
				}	//end-if
				
				// Returns true while dragging and false otherwise.
				return true;
			}	//end-if
			
			return false;
		}	//end-OnMouseMove
		
		public override bool OnMouseWheel( MouseEventArgs e )
		{				
	        // A positive wheel delta moves the bar up one unit and the first visible row back by
	        // one; a zero or negative delta moves both the other way.
	        float  delta = ( e.Delta > 0 )? -barUnit : barUnit;
			
	        if ( UpdateBarPosition( delta ) )
	        {
	        	visibleLowerIndex += ( e.Delta > 0 )? -1 : 1;
				BuildText();
		    }	//end-if
			// Returns true even when the bar is already at an end.
			return true;
		}	//end-OnMouseWheel
		
		public override  bool  OnKeyUp( KeyEventArgs e )
		{
			// Releasing a key clears the arrow and bar highlights.
			upArrowIsHighlighted = downArrowIsHighlighted = false;
			barIsHighlighted = false;
			
			return false;
		}	//end-OnKeyUp
		
		/// <summary>
		/// Dato un delta aggiorna la posizione della barra, controllando che non esca i bound dello scrollable box.
		/// </summary>
		/// <param name="delta">Il delta da aggiungere</param>
		/// <returns>true se e solo se la posizione Y della barra è stata effettivamente modificata</returns>
		protected bool  UpdateBarPosition( float delta ) {
			bool  barChanged = false;
			
	        // Moving down, the bar's bottom may not pass higherScrollYBound. An overshoot snaps it
	        // to that bound and counts as a change only if the bar really moved.
	        if ( delta > 0 )
	        {
	            if ( ( ( absoluteBarPosition.Y + barLength ) + delta ) <= higherScrollYBound )
	            {
	               absoluteBarPosition.Y = absoluteBarPosition.Y + delta;
	               barChanged = true;
	            }	//end-if
	            else
	            {
	            	float  oldPos = absoluteBarPosition.Y;
	               absoluteBarPosition.Y = higherScrollYBound - barLength;
	               
	               if ( absoluteBarPosition.Y != oldPos )
	               	   barChanged = true;
	            }	//end-else
	        }	//end-if
	        else if ( delta < 0 )
	        {
	            // Moving up, the bar's top may not pass lowerScrollYBound and snaps to it when the
	            // step would overshoot; a zero delta changes nothing.
	            if ( absoluteBarPosition.Y + delta >= lowerScrollYBound )
	            {
	               absoluteBarPosition.Y = absoluteBarPosition.Y + delta;
	               barChanged = true;
	            }	//end-if
	            else if ( absoluteBarPosition.Y != lowerScrollYBound )
	            {
	               absoluteBarPosition.Y = lowerScrollYBound;
	               barChanged = true;
	            }	//end-else
	        }	//end-if
	        
	        // On a change, the bar's hit box and draw box are rebuilt with the same formulas as in
	        // genHotspots.
	        if ( barChanged )
	        {
	        	hotspots[ (int)HotspotsIndex.barSpace ] = new RectangleF( absoluteBarPosition.X - barWidth / 2, absoluteBarPosition.Y + barWidth, barWidth, barLength );
	        	scrollDrawBoxes[ (int)ScrollDrawIndex.bar ] = new RectangleF( absoluteBarPosition.X, absoluteBarPosition.Y + barLength / 2 + barWidth, barWidth, barLength ); 
	        	return true;
	        }	//end-if
	        
	        return false;
		}	//end-UpdateBarPosition
	}
}
