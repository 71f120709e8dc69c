/*
 * Scrollable list of levels whose rows come from per-level INI files, read once in the constructor
 * into LevelDescriptor values. visibleLowerIndex is the first visible row and currentSelection is
 * the chosen one. Mouse, arrow-key and scroll-bar handlers change them, keep the bar in step
 * through UpdateBarPosition, report selections through SendEvent, and call BuildText to rebuild
 * the drawn strings. One barUnit of bar movement stands for one row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Nini.Config;

namespace TheWormings
{
    public class LevelListBox : ScrollableListBox
    {
        LevelDescriptor[] levelDescriptors;

        /// <summary>
        /// Indexes by currentSelection with no range check, so it assumes at least one level was
        /// loaded.
        /// </summary>
        public LevelDescriptor CurrentLevel
        {
            get{return levelDescriptors[currentSelection];}
        }

        public string CurrentLevelIniPath
        {
            get{return levelDescriptors[currentSelection].IniPath;}
        }

        public LevelListBox(GameState s, int id, Point pos, int width, int height,
            string[] levelDescriptorPaths)
        {
            SendEvent = s.OnWidget;
            position = pos;
            this.height = height;
            this.width = width;
            widgetID = id;

            // The array and totalRows are sized from the path count before the inherited setup
            // calls run, and the descriptors must be loaded before BuildText at the end reads
            // them.
            levelDescriptors = new LevelDescriptor[levelDescriptorPaths.Length];
            totalRows = levelDescriptors.Length;

            LoadLevelDescriptors(levelDescriptorPaths);
            Initialize();

            GenBoundingBox();         
            CalcBarLength();
            
            // Hotspot and scroll drawing arrays are allocated before genHotspots fills them.
            hotspots = new RectangleF[(int)HotspotsIndex.NumDrawingBoxes];
            scrollDrawBoxes = new RectangleF[(int)ScrollDrawIndex.NDrawingBoxes];

            genHotspots();
            BuildText();
        }
        
        void LoadLevelDescriptors(string[] levelDescriptorPaths)
        {
            for (int i = 0; i < levelDescriptorPaths.Length; i++)
            {
                LevelDescriptor descriptor = new LevelDescriptor();

                // Each path is opened as an INI file, and every value comes from its
                // LevelDescription section.
                IConfigSource source = new IniConfigSource(levelDescriptorPaths[i]);

                descriptor.Name = source.Configs["LevelDescription"].Get("LevelTitle");

                string levelStyle = source.Configs["LevelDescription"].Get("LevelStyle");

                // Matching is exact and case-sensitive; any other style string, such as "classic",
                // falls through to Inferno.
                if (levelStyle.Equals("Classic"))
                    descriptor.Style = LevelStyle.Classic;
                else if(levelStyle.Equals("Sci-Fi"))
                    descriptor.Style = LevelStyle.Sci_Fi;
                else
                    descriptor.Style = LevelStyle.Inferno;
                
                int levelWidth = source.Configs["LevelDescription"].GetInt("MapWidth");
                int levelHeight = source.Configs["LevelDescription"].GetInt("MapHeight");

                descriptor.LevelSize = new Size(levelWidth, levelHeight);

                int minimapWidth = source.Configs["LevelDescription"].GetInt("MinimapWidth");
                int minimapHeight = source.Configs["LevelDescription"].GetInt("MinimapHeight");

                descriptor.MinimapSize = new Size(minimapWidth, minimapHeight);

                string tilesRootPath = source.Configs["LevelDescription"].Get("TilesRootPath");

                // The preview image is expected inside the tiles folder: a TilesRootPath of
                // levels/one gives levels/one/mini.png.
                descriptor.ScreenshotPath = tilesRootPath + "/mini.png";

                descriptor.IniPath = levelDescriptorPaths[i];

                descriptor.WormToBeSaved = source.Configs["LevelDescription"].GetInt("LevelMinimumGoal");

                descriptor.TotalWorms = source.Configs["LevelDescription"].GetInt("AvaliableWorms");
                
                levelDescriptors[i] = descriptor;
            }
        }

        protected override void BuildText()
        {
            font.ClearStrings();
            
            int deltaLeft = TextPadding;

            int textX = position.X + deltaLeft;
            int textY = position.Y + deltaLeft;

            // Clamps the window so it does not run past the end: with 10 levels, 4 visible rows
            // and visibleLowerIndex 8, it becomes 6 and rows 6 to 9 are drawn.
            if (visibleLowerIndex + visibleRows > levelDescriptors.Length)
                visibleLowerIndex = levelDescriptors.Length - visibleRows;

            // With fewer levels than visible rows the first clamp goes negative (2 levels and 4
            // rows give -2), so this resets it to 0.
            if (visibleLowerIndex < 0)
                visibleLowerIndex = 0;

            //draw the voices
            int upperIndex = (visibleLowerIndex + visibleRows > levelDescriptors.Length) ?
                levelDescriptors.Length : visibleLowerIndex + visibleRows;

            for (int i = visibleLowerIndex; i < upperIndex; ++i)
            {
                // Rows stack at currentLabelSize intervals from the padded top-left corner, leave
                // the bar's width free on the right, and are 1.2 times the label size tall.
                RectangleF textRect = new RectangleF(textX,
                    textY + (i - visibleLowerIndex) * currentLabelSize,
                    width - barWidth, currentLabelSize * 1.2f);
                
                // Labels are numbered from 1 (index 2 shows as "3." before the name), and only the
                // selected row uses valueColor.
                font.AddString((i + 1) + "." + levelDescriptors[i].Name,
                    textRect, labelHAlignment,
                    currentLabelSize, (i != currentSelection) ?
                    labelColor : valueColor, true);
            }
        }

        public override bool OnMouseDoubleClick(MouseEventArgs e)
        {
            if (hotspots[(int)HotspotsIndex.voices].Contains(e.Location))
            {
                // The clicked row is the pixel offset below the padded top divided by the row
                // height. With position.Y 100, TextPadding 5, label size 20 and a click at y 150,
                // the offset is 45, which gives row 2 of the visible window.
                int yOffset = e.Y - position.Y - TextPadding;
                int arrayIndex = visibleLowerIndex + (int)(yOffset / currentLabelSize);

                if (arrayIndex < levelDescriptors.Length)
                {
                    currentSelection = arrayIndex;

                    // A double-click reports null as the event data, while a single click in
                    // OnMouseDown reports CurrentLevel, so the receiver can tell the two apart.
                    SendEvent(widgetID, null);

                    BuildText();
                }

                return true;
            }

            return false;
        }

        public override bool OnMouseDown(MouseEventArgs e)
        {
            int i = 0;

            // Finds the first hotspot under the cursor; if none matches, i ends at
            // hotspots.Length, no case runs and the method returns false.
            for (i = 0; i < hotspots.Length; i++)
            {
                if (hotspots[i].Contains(e.Location))
                    break;
            }

            switch (i)
            {
                case ((int)HotspotsIndex.upArrow):
                    upArrowIsHighlighted = true;
                    barIsHighlighted = true;

                    // The visible window moves one row only when UpdateBarPosition returns true,
                    // so rows and bar move together.
                    if (UpdateBarPosition(-barUnit))
                    {
                        visibleLowerIndex--;
                        BuildText();
                    }

                    break;

                case ((int)HotspotsIndex.downArrow):
                    downArrowIsHighlighted = true;
                    barIsHighlighted = true;

                    if (UpdateBarPosition(barUnit))
                    {
                        visibleLowerIndex++;
                        BuildText();
                    }

                    break;

                case ((int)HotspotsIndex.voices):
                    {
                        int yOffset = e.Y - position.Y - TextPadding;
                        int arrayIndex = visibleLowerIndex + (int)(yOffset / currentLabelSize);

                        if (arrayIndex < levelDescriptors.Length)
                        {
                            currentSelection = arrayIndex;

                            SendEvent(widgetID, CurrentLevel);

                            BuildText();
                        }
                    }
                    break;

                case ((int)HotspotsIndex.barSpace):
                    scrollPoint = e.Y;
                    scrolling = true;
                    barIsHighlighted = true;

                    break;

                case ((int)HotspotsIndex.scrollRest):
                    {
                        // A click on the track outside the bar measures its distance from the bar.
                        // Above the bar it counts from the top minus barWidth, giving a negative
                        // value; below the bar it counts from the bottom.
                        float deltaPos = e.Y < hotspots[(int)HotspotsIndex.barSpace].Top ?
                        e.Y - hotspots[(int)HotspotsIndex.barSpace].Top - barWidth :
                        e.Y - hotspots[(int)HotspotsIndex.barSpace].Bottom;

                        // The distance is rounded up to whole bar units, one per row: with barUnit
                        // 10, a click 25 px below gives 3 rows down, and -46 px gives -4.6,
                        // rounded up to -4, so 4 rows up.
                        int order = (int)Math.Ceiling(deltaPos / barUnit);

                        deltaPos = order * barUnit;

                        if (UpdateBarPosition(deltaPos))
                        {
                            // After a successful jump, the same click also starts a drag from this
                            // point, as a click on the bar itself would.
                            scrollPoint = e.Y;
                            scrolling = true;
                            barIsHighlighted = true;

                            visibleLowerIndex += order;
                            BuildText();
                        }

                    }
                    break;
            }

            if (i < hotspots.Length)
                return true;
            else
                return false;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                if (currentSelection > 0)
                {
                    currentSelection--;

                    SendEvent(widgetID, CurrentLevel);

                    // Moving above the first visible row scrolls the window and the bar up by one.
                    if (currentSelection <= visibleLowerIndex - 1)
                    {
                        UpdateBarPosition(-barUnit);
                        visibleLowerIndex--;
                    }

                    this.BuildText();
                }

                // Up and Down are reported as handled even when the selection is already at an
                // end.
                return true;
            }
            else if (e.KeyCode == Keys.Down)
            {
                if (currentSelection < levelDescriptors.Length - 1)
                {
                    currentSelection++;

                    SendEvent(widgetID, CurrentLevel);

                    if (currentSelection >= visibleLowerIndex + visibleRows)
                    {
                        visibleLowerIndex++;
                        UpdateBarPosition(barUnit);
                    }

                    this.BuildText();
                }

                return true;
            }

            return false;
        }
    }      
}
