/*
 * Checks the rules of single widgets on one game per test, released through IDisposable. The tests
 * reach a screen with the Game helper's navigation. From there they either send keys through the
 * game or call a widget's own mouse and key handlers directly, and then read the widgets' fields
 * by name through Game.Get. The checks cover scroll and value limits, wrap-around, the geometry of
 * slider markers and hotspots, camera bounds, and the saving or discarding of the control map.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Xunit;

namespace TheWormings.Tests
{
    /// <summary>
    /// The rules of the screens' widgets: lists, key map, volume sliders, resolution box, and the
    /// game screen's view and panels.
    /// </summary>
    public class ScreenTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of this class for each test, so every test gets its own
        /// game, freed in Dispose.
        /// </summary>
        private readonly Game game = new Game();

        public void Dispose()
        {
            game.Dispose();
        }

        [Fact]
        public void TheControlListScrollsOnlyWithinItsRows()
        {
            ControlListBox list = Game.Get<ControlListBox>(game.OpenControls(), "controlList");
            // The control list has 16 rows, indices 0 to 15 as the Down keys below show. Its lower
            // visible index can scroll at most as far as the rows that do not fit, so with 10
            // visible rows it would stop at 6.
            int hidden = 16 - Game.Get<int>(list, "visibleRows");
            Assert.True(hidden > 0);

            // A delta of -120 is one wheel notch down. Twenty notches are more than the hidden
            // rows, so the list must stop at its last position.
            for (int i = 0; i < 20; i++)
                list.OnMouseWheel(Game.Mouse(100, 200, MouseButtons.None, -120));
            Assert.Equal(hidden, Game.Get<int>(list, "visibleLowerIndex"));
            RectangleF down = Game.Get<RectangleF[]>(list, "hotspots")[(int)HotspotsIndex.downArrow];
            // Clicking the centre of the down arrow while already at the bottom leaves the
            // position unchanged.
            list.OnMouseDown(Game.Mouse(down.X + down.Width / 2, down.Y + down.Height / 2));
            Assert.Equal(hidden, Game.Get<int>(list, "visibleLowerIndex"));

            // Twenty notches up bring the list back to the top, 0, and no further.
            for (int i = 0; i < 20; i++)
                list.OnMouseWheel(Game.Mouse(100, 200, MouseButtons.None, 120));
            Assert.Equal(0, Game.Get<int>(list, "visibleLowerIndex"));

            // Moving the selection by keys to the last row, 15, scrolls the list until that row
            // shows, which is again the lowest scroll position.
            for (int i = 0; i < 20; i++)
                list.OnKeyDown(new KeyEventArgs(Keys.Down));
            Assert.Equal(15, Game.Get<int>(list, "currentSelection"));
            Assert.Equal(hidden, Game.Get<int>(list, "visibleLowerIndex"));

            // A list further right keeps its down arrow in its own right column
            ControlListBox right = new ControlListBox(game.State, 0, new Point(200, 100), 400, 300, game.Form.GameKeysMap);
            // A point 12 pixels in from the bottom right corner of a list placed at x 200 lands on
            // its down arrow, and one press scrolls by one row.
            right.OnMouseDown(Game.Mouse(right.BoundingBox.Right - 12, right.BoundingBox.Bottom - 12));
            Assert.Equal(1, Game.Get<int>(right, "visibleLowerIndex"));
        }

        [Fact]
        public void LeavingTheControlsWithoutSavingKeepsTheKeyMap()
        {
            ControlConfigurationScreen controls = game.OpenControls();
            ControlListBox list = Game.Get<ControlListBox>(controls, "controlList");
            string saved = File.ReadAllText(Path.Combine(game.Folder, "Controls.ini"));
            // The voices hotspot covers the rows. A double click two pixels below its top hits the
            // first row, Pause.
            RectangleF rows = Game.Get<RectangleF[]>(list, "hotspots")[(int)HotspotsIndex.voices];

            controls.OnMouseDoubleClick(Game.Mouse(rows.X + 10, rows.Y + 2));
            Assert.True(list.WaitingForInput);
            // Q is given to Pause on screen, but Escape then leaves without saving.
            game.Key(Keys.Q);
            game.Key(Keys.Escape);
            game.RunUntil<OptionsScreen>();

            // The live key map still holds P for Pause, and Controls.ini reads exactly as before.
            Assert.Equal(Keys.P, game.Form.GameKeysMap[(int)ControlMappingIndex.Pause]);
            Assert.Equal(saved, File.ReadAllText(Path.Combine(game.Folder, "Controls.ini")));
        }

        [Fact]
        public void ALevelIsSelectedByClickAndPlayedByDoubleClick()
        {
            game.Key(Keys.Return);
            LevelSelectionScreen selection = game.RunUntil<LevelSelectionScreen>();
            LevelListBox list = Game.Get<LevelListBox>(selection, "levelList");
            float rowHeight = Game.Get<float>(list, "currentLabelSize");
            RectangleF rows = Game.Get<RectangleF[]>(list, "hotspots")[(int)HotspotsIndex.voices];

            // Rows are currentLabelSize high, so 2.5 rows below the top of the rows area is the
            // middle of the third row, index 2.
            selection.OnMouseDown(Game.Mouse(rows.X + 10, rows.Y + rowHeight * 2.5f));
            Assert.Same(Game.Get<LevelDescriptor[]>(list, "levelDescriptors")[2], list.CurrentLevel);
            Assert.Same(list.CurrentLevel, Game.Get<LevelDescriptor>(Game.Get<LevelDescriptionBox>(selection, "descriptionBox"), "level"));
            // A wheel notch down over this short list leaves it at the top.
            list.OnMouseWheel(Game.Mouse(rows.X + 10, rows.Y, MouseButtons.None, -120));
            Assert.Equal(0, Game.Get<int>(list, "visibleLowerIndex"));

            // Half a row down is the first row, so the double click starts level 0, and the
            // loading screen is handed that level's ini path.
            selection.OnMouseDoubleClick(Game.Mouse(rows.X + 10, rows.Y + rowHeight * 0.5f));
            LoadingScreen loading = game.RunUntil<LoadingScreen>();
            Assert.Equal(Game.Get<LevelDescriptor[]>(list, "levelDescriptors")[0].IniPath, Game.Get<string>(loading, "levelDesc"));
            game.RunUntil<GameScreen>();
        }

        [Fact]
        public void VolumesStayWithinTheirRangeAndTheResolutionBoxWrapsAround()
        {
            OptionsScreen options = game.OpenOptions();
            Slider music = Game.Get<Slider[]>(options, "volSliders")[0];

            // A press at a quarter of the slider's width sets the music to about 25 of 100, and
            // the range 24 to 26 allows for rounding. The mouse up ends the press.
            options.OnMouseDown(Game.Mouse(music.BoundingBox.X + music.BoundingBox.Width / 4, music.BoundingBox.Y + music.BoundingBox.Height / 2));
            options.OnMouseUp(Game.Mouse(0, 0));
            Assert.InRange(game.Form.MusicVolume, 24, 26);
            // Twenty steps Left run past the bottom, and the volume stops at 0.
            for (int i = 0; i < 20; i++)
                music.OnKeyDown(new KeyEventArgs(Keys.Left));
            Assert.Equal(0, game.Form.MusicVolume);
            music.OnMouseDown(Game.Mouse(music.BoundingBox.X, music.BoundingBox.Y + music.BoundingBox.Height / 2));
            // A drag from the left end to 100 pixels past the right end stops at the maximum, 100.
            music.OnMouseMove(Game.Mouse(music.BoundingBox.Right + 100, 0));
            Assert.Equal(100, game.Form.MusicVolume);

            // The expected numbers fit a slider that spans x 100 to 300 for values 10 to 30. With
            // the marker at the middle, 20, its x is 100 + 200 × (20 − 10) / 20 = 200.
            Slider tens = new Slider(options, 0, new Point(100, 100), 200, 30, 10, 30, 40, true);   // a start out of range takes the middle
            Assert.Equal(20, tens.MarkerPosition);
            Assert.Equal(200, Game.Get<float>(tens, "absoluteMarkerPosition"));
            // Giving the same place and size again keeps the marker at 200.
            tens.UpdateXYSize(new Point(100, 100), 200, 30);
            Assert.Equal(200, Game.Get<float>(tens, "absoluteMarkerPosition"));
            tens.MarkerPosition = 15;
            // The value 15 maps to 100 + 200 × 5 / 20 = 150.
            Assert.Equal(150, Game.Get<float>(tens, "absoluteMarkerPosition"));
            // A press at x 250 maps back the same way: 10 + (250 − 100) / 200 × 20 = 25.
            tens.OnMouseDown(Game.Mouse(250, 115));
            Assert.Equal(25, tens.MarkerPosition);
            Assert.Equal("1024x768", new ResolutionBox(options, 0, new Size(1366, 768)).Label);

            // After two Ups the highlight rests on the resolution row at the top of the options,
            // so Left and Right step the resolution.
            game.Key(Keys.Up);
            game.Key(Keys.Up);
            game.Key(Keys.Left);                        // Screen resolution, from 800x600 back to the last
            game.Frame();
            // Left from the first entry, 800x600, wraps to the last, 1024x768, and Right from the
            // last wraps back to the first.
            Assert.Equal(new Size(1024, 768), game.Form.ClientSize);
            game.Key(Keys.Right);
            game.Frame();
            Assert.Equal(new Size(800, 600), game.Form.ClientSize);
        }

        [Fact]
        public void CameraKeysAndTheMinimapMoveTheViewWithinTheMap()
        {
            GameScreen screen = game.Play("Just walk");
            Camera camera = Game.Get<Camera>(screen, "camera");
            Minimap minimap = Game.Get<Minimap>(screen, "miniMap");

            // Each camera key moves the camera by 6 pixels.
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.CameraRight]);
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.CameraDown]);
            Assert.Equal(new Vector2(6, 6), camera.Position);
            // The camera stops where the view's right edge meets the map's: 1200 − 800 = 400.
            for (int i = 0; i < 100; i++)
                game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.CameraRight]);
            Assert.Equal(1200 - 800, camera.Position.X);
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.CameraLeft]);
            // Left takes X from 400 to 394. The first Up takes Y from 6 to 0, and the second
            // leaves it at 0.
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.CameraUp]);
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.CameraUp]);
            Assert.Equal(new Vector2(394, 0), camera.Position);

            // The minimap's first hotspot is its view area. A click at its top left, released in
            // place, brings the camera to 0, 0.
            RectangleF view = Game.Get<RectangleF[]>(minimap, "hotspots")[0];
            screen.OnMouseDown(Game.Mouse(view.X + 2, view.Y + 2));
            screen.OnMouseUp(Game.Mouse(view.X + 2, view.Y + 2));
            Assert.Equal(new Vector2(0, 0), camera.Position);
            screen.OnMouseDown(Game.Mouse(view.X + 2, view.Y + 2));
            // Dragging to the area's bottom right takes the camera to 400, 300.
            screen.OnMouseMove(Game.Mouse(view.Right, view.Bottom));
            Assert.Equal(new Vector2(400, 300), camera.Position);
            screen.OnMouseUp(Game.Mouse(0, 0));

            Point before = minimap.Position;
            // A right-button drag moves the minimap itself by the mouse's offset, here −100 and
            // −200 pixels, instead of moving the camera.
            screen.OnMouseDown(Game.Mouse(view.X + 10, view.Y + 10, MouseButtons.Right));
            screen.OnMouseMove(Game.Mouse(view.X - 90, view.Y - 190, MouseButtons.Right));
            screen.OnMouseUp(Game.Mouse(0, 0, MouseButtons.Right));
            Assert.Equal(new Point(before.X - 100, before.Y - 200), minimap.Position);
        }

        [Fact]
        public void PanelKeysToggleThePanelsAndTheWormUnderTheMouseIsBoxed()
        {
            GameScreen screen = game.Play("Just walk");
            Keys[] keys = game.Form.GameKeysMap;

            // Each panel key toggles its own panel, and a second press of the minimap key shows
            // the minimap again.
            game.Key(keys[(int)ControlMappingIndex.ToggleMinimap]);
            game.Key(keys[(int)ControlMappingIndex.ToggleActionPanel]);
            game.Key(keys[(int)ControlMappingIndex.ToggleLevelInfo]);
            Assert.False(Game.Get<Minimap>(screen, "miniMap").Visible);
            Assert.False(Game.Get<ActionPanel>(screen, "actionPanel").Visible);
            Assert.False(Game.Get<GameInfoBox>(screen, "gameInfoBox").Visible);
            game.Key(keys[(int)ControlMappingIndex.ToggleMinimap]);
            Assert.True(Game.Get<Minimap>(screen, "miniMap").Visible);

            game.Run(3);
            Worm worm = Game.Get<List<Worm>>(screen, "worms")[0];
            RectangleF box = worm.HighlightBox;
            // Pointing at the centre of a worm's highlight box makes it the highlighted worm,
            // recorded by its ID.
            screen.OnMouseMove(Game.Mouse(box.X + box.Width / 2, box.Y + box.Height / 2));
            Assert.Equal(worm.ID, Game.Get<int>(screen, "highlightedWormID"));
            // Three seconds in, the worm's state text reads Fall.
            Assert.Equal("Fall", worm.StateToString);
            game.Frame();
            screen.OnMouseMove(Game.Mouse(10, 10));
            // With no worm under the mouse, the highlighted ID goes back to −1.
            Assert.Equal(-1, Game.Get<int>(screen, "highlightedWormID"));
        }
    }
}
