/*
 * Drives the whole game through its real screens with the Game helper, from the main menu through
 * options, controls, level choice and loading to play, pause and the end of a level. Each test
 * builds a game, presses keys or sends mouse events, runs frames or seconds of play, and then
 * checks which screen is current and what the screens hold. Screen fields are read by name through
 * Game.Get, so the strings passed there must match the screens' member names. Keys go through
 * game.Key, while mouse events are handed straight to a screen object. Each game is disposed by
 * its using block when its test ends.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.DirectX.DirectSound;
using Xunit;

namespace TheWormings.Tests
{
    /// <summary>
    /// One test a job of the game, played through its screens.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartOpensTheMainMenuWithLoopingMusic()
        {
            // The main menu is the current state right after construction, before any frame has
            // run.
            using (Game game = new Game())
            {
                Assert.Equal("The Wormings", game.Form.Text);
                MainScreen main = Assert.IsType<MainScreen>(game.State);
                Assert.Equal("THE WORMINGS", Game.Get<string>(main, "title"));
                Assert.Equal(new[] { "New game", "Options", "Exit game" }, Game.Get<string[]>(main, "menuLabels"));

                // The looping menu music is checked only after one frame has run.
                game.Frame();
                Assert.True(Game.Get<SecondaryBuffer>(main, "menuLoop").Status.Playing);
            }
        }

        [Fact]
        public void MenuHighlightFollowsKeysAndMouseAndReturnOrClickChooses()
        {
            using (Game game = new Game())
            {
                MainScreen main = (MainScreen)game.State;
                MenuItem[] items = Game.Get<MenuItem[]>(main, "menuItems");

                // Up on the first item keeps the highlight at 0, so the menu does not wrap at its
                // top. Down on the last item below likewise stays at 2.
                game.Key(Keys.Up);
                Assert.Equal(0, Game.Get<int>(main, "highlightedIndex"));
                // Pointing five pixels inside the third item's box moves the highlight to that
                // item, just as the keys do.
                main.OnMouseMove(Game.Mouse(items[2].BoundingBox.X + 5, items[2].BoundingBox.Y + 5));
                Assert.Equal(2, Game.Get<int>(main, "highlightedIndex"));
                game.Key(Keys.Down);
                Assert.Equal(2, Game.Get<int>(main, "highlightedIndex"));
                // Up from 2 lands on 1, Options, which Return then opens.
                game.Key(Keys.Up);
                game.Key(Keys.Return);
                // RunUntil runs frames until a screen of the given type is current and returns
                // that screen, as later tests use it.
                game.RunUntil<OptionsScreen>();

                game.Key(Keys.Escape);
                game.RunUntil<MainScreen>();
                // A click on the first item, New game, chooses it just as Return does.
                main.OnMouseClick(Game.Mouse(items[0].BoundingBox.X + 5, items[0].BoundingBox.Y + 5));
                game.RunUntil<LevelSelectionScreen>();
            }
        }

        [Fact]
        public void ExitGameClosesTheProgram()
        {
            using (Game game = new Game())
            {
                // Two Downs from New game reach the third item, Exit game.
                game.Key(Keys.Down);
                game.Key(Keys.Down);
                game.Key(Keys.Return);

                // Choosing Exit game disposes the form at once, with no further frame run.
                Assert.True(game.Form.IsDisposed);
            }
        }

        [Fact]
        public void OptionsResizeTheWindowSetVolumesAndAreWrittenToTheIni()
        {
            using (Game game = new Game())
            {
                MainScreen main = (MainScreen)game.State;
                // OpenOptions leaves the highlight on the first options row, the screen
                // resolution, and the keys below step down through the rows from there.
                game.OpenOptions();

                game.Key(Keys.Right);                       // Screen resolution
                // The new size takes effect only when a frame runs, so the client size is checked
                // after Frame.
                game.Frame();
                Assert.Equal(new Size(1024, 768), game.Form.ClientSize);
                MenuItem title = Game.Get<MenuItem[]>(main, "menuItems")[0];
                // The main menu lays itself out again for the new width even though it is not the
                // current screen. The first item's centre, X plus half its width, must be within
                // one pixel of 1024 / 2 = 512.
                Assert.Equal(512, title.BoundingBox.X + title.BoundingBox.Width / 2, 1.0);

                game.Key(Keys.Down);                        // Fullscreen
                // Left on the fullscreen row turns windowed mode off, and the window border goes
                // with it.
                game.Key(Keys.Left);
                game.Frame();
                Assert.False(game.Form.CurrentSettings.PresentParameters.Windowed);
                Assert.Equal(FormBorderStyle.None, game.Form.FormBorderStyle);

                game.Key(Keys.Down);                        // Music volume
                game.Key(Keys.Left);
                Assert.Equal(78, game.Form.MusicVolume);
                // The buffer's volume is in hundredths of a decibel, with 0 as full volume. The
                // expected value falls by 40 for each point below 100, so 78 gives -40 × 22 =
                // -880.
                Assert.Equal(-40 * (100 - 78), Game.Get<SecondaryBuffer>(main, "menuLoop").Volume);
                game.Key(Keys.Down);                        // Effects volume
                game.Key(Keys.Right);
                Assert.Equal(82, game.Form.EffectsVolume);

                // The ini is checked only after Escape has left the options screen.
                game.Key(Keys.Escape);
                game.RunUntil<MainScreen>();
                Assert.Equal("1024", game.Ini("Settings", "ScreenWidth"));
                Assert.Equal("768", game.Ini("Settings", "ScreenHeight"));
                // The flag is written as the text of a .NET bool, so false appears as "False".
                Assert.Equal("False", game.Ini("Settings", "Windowed"));
                Assert.Equal("78", game.Ini("Settings", "MusicVolume"));
                Assert.Equal("82", game.Ini("Settings", "EffectsVolume"));
            }
        }

        [Fact]
        public void ControlsConfigurationRefusesAUsedKeyAndSavesTheNewMap()
        {
            using (Game game = new Game())
            {
                // The list's first row, Pause, is the one Return acts on below.
                ControlConfigurationScreen controls = game.OpenControls();
                ControlListBox list = Game.Get<ControlListBox>(controls, "controlList");

                game.Key(Keys.Return);                      // Pause: <Press new key>
                Assert.True(list.WaitingForInput);
                game.Key(Keys.A);                           // already Show/Hide Action Panel
                // A key that another action already uses is refused, and the row keeps waiting.
                Assert.True(list.WaitingForInput);
                // Q is free, so it is taken and the row stops waiting.
                game.Key(Keys.Q);
                Assert.False(list.WaitingForInput);

                // The first of the screen's menu boxes is the save button. The press lands two
                // pixels inside its corner.
                RectangleF save = Game.Get<RectangleF[]>(controls, "menuBoundingBoxes")[0];
                controls.OnMouseDown(Game.Mouse(save.X + 2, save.Y + 2));
                game.RunUntil<OptionsScreen>();

                // Saving puts the new key both in the form's live key map and in Controls.ini.
                Assert.Equal(Keys.Q, game.Form.GameKeysMap[(int)ControlMappingIndex.Pause]);
                // Keys are stored by their numeric value, and Keys.Q is 81.
                Assert.Contains("Pause = 81", File.ReadAllText(Path.Combine(game.Folder, "Controls.ini")));
            }
        }

        [Fact]
        public void LevelSelectionListsTheLevelsAndDescribesTheSelectedOne()
        {
            using (Game game = new Game())
            {
                game.Key(Keys.Return);
                LevelSelectionScreen selection = game.RunUntil<LevelSelectionScreen>();
                LevelListBox list = Game.Get<LevelListBox>(selection, "levelList");
                LevelDescriptionBox description = Game.Get<LevelDescriptionBox>(selection, "descriptionBox");

                LevelDescriptor[] levels = Game.Get<LevelDescriptor[]>(list, "levelDescriptors");
                // Sorting the names makes the check independent of the order in which the levels
                // were found.
                Assert.Equal(new[] { "Just walk", "Mind the gap", "Through the wall" },
                    levels.Select(level => level.Name).OrderBy(name => name));
                // From the start, the description box shows the very descriptor object that the
                // list has selected.
                Assert.Same(list.CurrentLevel, Game.Get<LevelDescriptor>(description, "level"));

                game.Key(Keys.Down);
                // Down moves to the second entry of the descriptor array, which follows the list's
                // own order, not the sorted one above. The description follows it.
                Assert.Same(levels[1], list.CurrentLevel);
                Assert.Same(levels[1], Game.Get<LevelDescriptor>(description, "level"));

                game.Key(Keys.Escape);
                // Escape on the level selection brings back the main menu without a frame being
                // run.
                Assert.IsType<MainScreen>(game.State);
            }
        }

        [Fact]
        public void LoadingScreenBuildsTheGameScreenAndHandsOver()
        {
            using (Game game = new Game())
            {
                game.Key(Keys.Return);
                game.RunUntil<LevelSelectionScreen>();
                // Return on the level selection starts the selected level.
                game.Key(Keys.Return);

                LoadingScreen loading = game.RunUntil<LoadingScreen>();
                game.RunUntil<GameScreen>();
                // By the time the game screen is current, the loading screen has finished its
                // preloading.
                Assert.True(Game.Get<bool>(loading, "preloadingIsDone"));
            }
        }

        [Fact]
        public void PlayingWaitingSavesTheWormsAndCompletesTheLevel()
        {
            using (Game game = new Game())
            {
                // Play takes the game from the main menu to the named level's game screen.
                GameScreen screen = game.Play("Just walk");
                GameInfoBox info = Game.Get<GameInfoBox>(screen, "gameInfoBox");

                // Three seconds in, exactly one worm is on the map, and the info box counts one
                // remaining.
                game.Run(3);
                List<Worm> worms = Game.Get<List<Worm>>(screen, "worms");
                Assert.Single(worms);
                Assert.Equal(1, info.RemainingWorms);

                // With no action given, the worms are left to themselves for 120 seconds. Run then
                // returns the current screen, expected to be the level end screen.
                LevelCompletedScreen end = Assert.IsType<LevelCompletedScreen>(game.Run(120));
                Assert.Equal("LEVEL COMPLETED", Game.Get<string>(end, "title"));
                // The same end screen class serves both wins and losses, told apart by its title,
                // as the GAME OVER! test below shows.
                Assert.Equal(3, Game.Get<int>(info, "savedWorms"));
            }
        }

        [Fact]
        public void ABlowtorchWormOpensTheWallToTheExit()
        {
            using (Game game = new Game())
            {
                GameScreen screen = game.Play("Through the wall");
                ActionPanel panel = Game.Get<ActionPanel>(screen, "actionPanel");

                // GiveFirstWorm picks the action through its mapped key and gives it to the first
                // worm, so the panel's selection must then be Blow.
                Worm worm = game.GiveFirstWorm(screen, ControlMappingIndex.Blow);
                Assert.Equal(ActionID.Blow, panel.ActualSelection);
                // The screen counts available actions per ActionID index, and the Blow count must
                // then read 2.
                Assert.Equal(2, Game.Get<int[]>(screen, "avaliableActions")[(int)ActionID.Blow]);

                // The worm must reach the Blowing state within the limit of 60 passed to RunUntil.
                game.RunUntil(() => worm.State == Worm.WormState.Blowing, 60);
                // With the wall opened, the level must end as won within 300 more of play.
                LevelCompletedScreen end = Assert.IsType<LevelCompletedScreen>(game.Run(300));
                Assert.Equal("LEVEL COMPLETED", Game.Get<string>(end, "title"));
            }
        }

        [Fact]
        public void PauseResumesOrGoesBackToTheMainMenu()
        {
            using (Game game = new Game())
            {
                GameScreen screen = game.Play("Just walk");
                // The pause key is read from the key map rather than written in as a constant, so
                // the test follows whatever the map holds.
                Keys pause = game.Form.GameKeysMap[(int)ControlMappingIndex.Pause];

                game.Key(pause);
                game.RunUntil<PauseScreen>();
                game.Key(Keys.Return);                      // Resume game
                // Resume gives back the very same GameScreen object, so play goes on instead of
                // starting the level again.
                Assert.Same(screen, game.RunUntil<GameScreen>());

                game.Key(pause);
                game.RunUntil<PauseScreen>();
                game.Key(Keys.Down);
                game.Key(Keys.Return);                      // Exit to main menu
                // Leaving for the main menu takes effect without a frame being run.
                Assert.IsType<MainScreen>(game.State);
            }
        }

        [Fact]
        public void LosingTooManyWormsEndsInGameOverAndNewGameSelectsALevel()
        {
            using (Game game = new Game())
            {
                game.Play("Mind the gap");

                // With no action taken in this level, the end screen reports a loss with its GAME
                // OVER! title.
                LevelCompletedScreen end = Assert.IsType<LevelCompletedScreen>(game.Run(120));
                Assert.Equal("GAME OVER!", Game.Get<string>(end, "title"));
                // Return on the game over screen chooses New game, which leads back to the level
                // selection.
                game.Key(Keys.Return);                      // New game
                game.RunUntil<LevelSelectionScreen>();
            }
        }

        [Fact]
        public void MusicKeyTogglesTheMusicAndWormsPlayTheirEffects()
        {
            using (Game game = new Game())
            {
                GameScreen screen = game.Play("Just walk");
                SecondaryBuffer music = Game.Get<SecondaryBuffer>(screen, "backgroundMusic");
                Keys musicKey = game.Form.GameKeysMap[(int)ControlMappingIndex.MusicOnOff];
                // A tenth of a second of play is enough for the background music to be playing.
                game.Run(0.1f);
                Assert.True(music.Status.Playing);

                // Each press of the music key flips the music between stopped and playing, and
                // each change is checked after a short run.
                game.Key(musicKey);
                game.Run(0.1f);
                Assert.False(music.Status.Playing);
                game.Key(musicKey);
                game.Run(0.1f);
                Assert.True(music.Status.Playing);

                game.Run(3);
                Worm worm = Game.Get<List<Worm>>(screen, "worms")[0];
                // Once the worm is winning, its current sound bank is the Winner one, and that
                // bank is playing.
                game.RunUntil(() => worm.State == Worm.WormState.Winning, 60);
                Assert.Equal(Worm.SoundBanksID.Winner, worm.CurrentSoundBankID);
                Assert.True(worm.CurrentSoundBank.Status.Playing);
            }
        }
    }
}
