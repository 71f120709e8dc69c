/*
 * Shows a scrollable list of game actions, each with its bound key, and lets the user rebind them.
 * The constructor builds the label/key pairs from a key array and sets up scrolling. Mouse and
 * keyboard handlers share `currentSelection`, `visibleLowerIndex` and `waitForInput`, and call
 * `BuildText` after each change so the drawn strings match that state. The user selects a row,
 * then double-clicks or presses Enter to enter waiting mode. The next key pressed becomes that
 * row's binding unless another row already uses it. `saveCurrentConfig` writes all bindings to the
 * controls ini file.
 */
using System;
using System.Collections.Generic;
using Nini.Config;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


namespace TheWormings
{
    public class ControlListBox:ScrollableListBox
    {
        #region Attributes
        /// <summary>
        /// Text colour for the selected row while it waits for a new key; other rows use
        /// `labelColor` or `valueColor`.
        /// </summary>
        private ColorValue configurationColor = ColorValue.FromColor(Color.Orange);
        /// <summary>
        /// One entry per row, in display order: the action label shown on the left and its bound
        /// key shown on the right.
        /// </summary>
        private KeyValuePair<string, Keys>[] mapping;

        /// <summary>
        /// True between the start of a rebind (double-click or Enter) and the moment a free key is
        /// accepted or the rebind is cancelled.
        /// </summary>
        private bool waitForInput;
        public bool WaitingForInput
        {
            get { return waitForInput; }
        }
        #endregion


        public ControlListBox(GameState s, int id, Point pos, int width, int height, Keys[] mapping)
        {
            position = pos;
            this.height = height;
            this.width = width;
            widgetID = id;

            // Labels are filled before `totalRows` is set, and `totalRows` is set before the
            // scroll setup calls that follow.
            this.mapping = new KeyValuePair<string, Keys>[mapping.Length];
            FillMapping(mapping);

            totalRows = mapping.Length;
            Initialize();
            GenBoundingBox();

            CalcBarLength();
            hotspots = new System.Drawing.RectangleF[(int)HotspotsIndex.NumDrawingBoxes];

            //0 - ==> ControlListBox
            //1 - ==> draggable scrollbar
            //2 - ==> up-arrow scroll
            //3 - ==> down-arrow scroll
            //4 - ==> upper/lower space between the up/down arrows and the scrollbar length
            scrollDrawBoxes = new RectangleF[(int)ScrollDrawIndex.NDrawingBoxes];

            //1 - ==> the vertical bar without the scrollbar length (empty space)
            //2 - ==> the up/down arrow (same png)
            genHotspots();

            BuildText();


           
        }

        protected override void BuildText()
        {
            // The whole text layout is rebuilt on every call, so every state change must be
            // followed by a call to this method.
            font.ClearStrings();

            int padding = TextPadding;
            int actualDrawX = position.X + padding;
            int displayStartDrawY = position.Y + padding;

            // Clamps the window so it never runs past the last row. With 16 rows, 10 visible rows
            // and `visibleLowerIndex` 9, the index becomes 6.
            if (visibleLowerIndex + visibleRows > mapping.Length)
            {
                visibleLowerIndex = mapping.Length - visibleRows;
            }

            // With fewer rows than `visibleRows`, the clamp above goes negative, so the index is
            // pinned to 0 here.
            if (visibleLowerIndex < 0)
            {
                visibleLowerIndex = 0;
            }

            // The end is exclusive and capped at the row count, so a short list draws only the
            // rows it has.
            int lastRowIndex = visibleLowerIndex + visibleRows > mapping.Length ? mapping.Length : visibleLowerIndex + visibleRows;
            
            for (int i = visibleLowerIndex; i < lastRowIndex; i++)
            {

                // Rows are spaced by `currentLabelSize` but are 1.5 times that tall. The width
                // leaves three bar widths free for the scrollbar.
                RectangleF labelRow = new RectangleF(
                    actualDrawX,
                    displayStartDrawY + ((i - visibleLowerIndex) * currentLabelSize),
                    width - (barWidth * 3),
                    currentLabelSize * 1.5f);

                // Unselected rows use `labelColor`. The selected row uses `configurationColor`
                // while waiting for input, otherwise `valueColor`.
                ColorValue labelRowColor = (i != currentSelection) ? labelColor : (waitForInput ? configurationColor : valueColor);

                font.AddString(mapping[i].Key, labelRow, labelHAlignment,
                    currentLabelSize, labelRowColor, true);

                string valueLabel;
                if(i == currentSelection && waitForInput)
                {
                    valueLabel = "<Press new key>";
                }
                else{
                    valueLabel = mapping[i].Value.ToString();
                }


                // The key text shares the row rectangle with the label but is right-aligned, so
                // the two sit at opposite ends of the row.
                font.AddString(valueLabel, labelRow, BitmapFont.Align.Right,currentLabelSize, labelRowColor,true);
            }

        }
        public void saveCurrentConfig()
        {
            // The ini path is read from the main settings, then that file is opened as its own
            // config source.
            IConfigSource configSource = Wormings.Settings;
            string controlsConfigPath = configSource.Configs["ControlsConfig"].Get("ControlsConfigIniPath");
            configSource = new IniConfigSource(controlsConfigPath);
            IConfig controlsConfig = configSource.Configs["ControlsConfiguration"];

            // Each action label is the ini key and the `Keys` enum value is stored as an int, so
            // renaming a label changes which ini entry is written.
            foreach (KeyValuePair<string, Keys> pair in this.mapping)
            {
                controlsConfig.Set(pair.Key, (int)pair.Value);
            }

            configSource.Save();
        }
        private void FillMapping(Keys[] keyMap)
        {
            // Walks the enum from `Pause` up to the array length and pairs each position's label
            // with the key at the same position in `keyMap`. This relies on the enum values
            // matching array positions.
            for (ControlMappingIndex index = ControlMappingIndex.Pause; index < (ControlMappingIndex) mapping.Length; index++ )
            {
                string keyAction = null;

                // An index with no matching case keeps a null label.
                switch (index)
                {

                    case ControlMappingIndex.Pause:
                        keyAction = "Pause";
                        break;

                    case ControlMappingIndex.ToggleActionPanel:
                        keyAction = "Show/Hide Action Panel";
                        break;

                    case ControlMappingIndex.ToggleLevelInfo:
                        keyAction = "Show/Hide Level Information";
                        break;

                    case ControlMappingIndex.ToggleMinimap:
                        keyAction = "Show/Hide Minimap";
                        break;

                    case ControlMappingIndex.CameraDown:
                        keyAction = "Move down";
                        break;

                    case ControlMappingIndex.CameraRight:
                        keyAction = "Move right";
                        break;

                    case ControlMappingIndex.CameraLeft:
                        keyAction = "Move left";
                        break;

                    case ControlMappingIndex.CameraUp:
                        keyAction = "Move up";
                        break;
                    case ControlMappingIndex.Blow:
                        keyAction = "Blowtorch";
                        break;
                    case ControlMappingIndex.Drill:
                        keyAction = "Drill";
                        break;
                    case ControlMappingIndex.Stop:
                        keyAction = "Stop";
                        break;
                    case ControlMappingIndex.Bridge:
                        keyAction = "Bridge";
                        break;

                    case ControlMappingIndex.BridgeType:
                        keyAction = "Change slope of the bridge";
                        break;

                    case ControlMappingIndex.Explode:
                        keyAction = "Kamikaze";
                        break;

                    case ControlMappingIndex.Parachute:
                        keyAction = "Parachute";
                        break;

                    case ControlMappingIndex.MusicOnOff:
                        keyAction = "Enable/Disable background music";
                        break;
                }

                mapping[(int)index] = new KeyValuePair<string, Keys>(keyAction, keyMap[(int)index]);
            }
        }

         public override bool OnMouseDoubleClick(MouseEventArgs e)
        {
           
            // Double-clicks count only inside the row area; anything else returns false so other
            // handlers can act.
            if (hotspots[(int)HotspotsIndex.voices].Contains(e.Location))
            {
                // A second double-click while waiting cancels the rebind and keeps the old key.
                if (waitForInput)
                {
                    waitForInput = false;
                    BuildText();
                    return true;
                }

                // Turns pointer Y into a row. With a 45 px offset below the padding and a label
                // size of 20, the row is `visibleLowerIndex` + 2.
                int pointerYPosition = e.Y - position.Y - TextPadding;
                int index = visibleLowerIndex + (int)(pointerYPosition / currentLabelSize);
                
                // A click below the last row starts no rebind but is still consumed.
                if (index < mapping.Length)
                {
                    currentSelection = index;
                    waitForInput = true;

                    BuildText();
                }

                return true;
            }
           
            return false;
               
        }

         public override bool OnMouseDown(MouseEventArgs e)
        {
            // When no hotspot contains the point, the loop ends with `hotspotIndex` equal to
            // `hotspots.Length`. No case then matches and the method returns false.
            int hotspotIndex = 0;
            for (hotspotIndex = 0; hotspotIndex < hotspots.Length; hotspotIndex++)
            {

                if (hotspots[hotspotIndex].Contains(e.Location))
                {
                    break;
                }
            }
            switch (hotspotIndex)
            {
                case (int)HotspotsIndex.upArrow:
                    upArrowIsHighlighted = true;
                    barIsHighlighted = true;
                    // The visible window scrolls by one row only when `UpdateBarPosition` reports
                    // that the bar moved, so the list stays in step with the bar.
                    if (UpdateBarPosition(-barUnit))
                    {
                        visibleLowerIndex--;
                        BuildText();
                    }
                    break;
                case (int)HotspotsIndex.downArrow:
                    downArrowIsHighlighted = true;
                    barIsHighlighted = true;
                    if (UpdateBarPosition(barUnit))
                    {
                        visibleLowerIndex++;
                        BuildText();
                    }
                    break;
                // A single click only selects the row; a rebind needs a double-click or Enter.
                case (int)HotspotsIndex.voices:
                    int pointerYPosition = e.Y - position.Y - TextPadding;
                    int index = visibleLowerIndex + (int)(pointerYPosition / currentLabelSize);
                    if (index < mapping.Length)
                    {
                        currentSelection = index;
                        BuildText();
                    }
                    break;
                case (int)HotspotsIndex.barSpace:
                    // Stores the press point and enters scrolling mode so later pointer moves can
                    // drag the bar.
                    scrollPoint = e.Y;
                    scrolling = true;
                    barIsHighlighted = true;
                    break;
                // A click in the track outside the bar jumps by whole bar units toward the click.
                case (int)HotspotsIndex.scrollRest:
                    float diff;
                    int barUnitsToJump;
                    // Below the bar the distance is measured from the bar bottom; above it, from
                    // the bar top minus one bar width. With `barUnit` 10, a click 25 px below the
                    // bar gives ceil(2.5) = 3 units, a 30 px move and 3 rows.
                    diff = e.Y < hotspots[(int)HotspotsIndex.barSpace].Top ? e.Y - hotspots[(int)HotspotsIndex.barSpace].Top - barWidth : e.Y - hotspots[(int)HotspotsIndex.barSpace].Bottom;
                    barUnitsToJump = (int) Math.Ceiling(diff / barUnit);
                    diff = barUnitsToJump * barUnit;
                    if (UpdateBarPosition(diff))
                    {
                        scrollPoint = e.Y;
                        scrolling = true;
                        barIsHighlighted = true;
                        visibleLowerIndex += barUnitsToJump;
                        BuildText();
                    }


                    break;

            }

            if (hotspotIndex < hotspots.Length)
            {
                return true;
            }

            return false;
        }
         /// <summary>
         /// While waiting, every key is consumed as a candidate binding, Enter and the arrow keys
         /// included. Otherwise Enter starts a rebind and Up/Down move the selection.
         /// </summary>
         public override bool OnKeyDown(KeyEventArgs e)
         {

             if (waitForInput)
             {

                 bool newKeyNotMapped = true;

                 // The selected row's own current key is skipped, so pressing the same key again
                 // is accepted.
                 for (int i = 0; i < mapping.Length; i++)
                 {
                     if (i != currentSelection)
                     {

                         if (mapping[i].Value == e.KeyCode)
                         {
                             newKeyNotMapped = false;
                             break;
                         }
                     }
                 }

                 // A key already bound to another row is refused silently and waiting continues
                 // until a free key is pressed.
                 if (newKeyNotMapped)
                 {
                     mapping[currentSelection] = new KeyValuePair<string,Keys>(mapping[currentSelection].Key,e.KeyCode);
                     waitForInput = false;
                    
                     BuildText();
                 }

                 return true;

             }
             if (e.KeyCode == Keys.Return)
             {
                    waitForInput = true;
                    BuildText();
                    return true;
             }

             if (e.KeyCode == Keys.Up)
             {
                 if (currentSelection > 0)
                 {
                     currentSelection--;

                     // Scrolls up one row only when the selection moves above the first visible
                     // row.
                     if (currentSelection <= visibleLowerIndex - 1)
                     {
                         UpdateBarPosition(-barUnit);
                         visibleLowerIndex--;
                     }

                     BuildText();
                 }

                 return true;
             }

             if (e.KeyCode == Keys.Down)
             {
                 if (currentSelection < mapping.Length - 1)
                 {
                     currentSelection++;

                     // Scrolls down one row only when the selection moves past the last visible
                     // row.
                     if (currentSelection >= visibleLowerIndex + visibleRows)
                     {
                         visibleLowerIndex++;
                         UpdateBarPosition(barUnit);
                     }

                     BuildText();
                 }

                 return true;
             }

             return false;
         }
    }
}
