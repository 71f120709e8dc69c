/*
 * Tests of worm actions driven through the real game by the Game helper, using the shipped levels
 * Just walk and Mind the gap. They check which worm states accept each action, how the action
 * panel counts down and disables an action, and how drilling, exploding and bridges change both
 * the boolean collision map and the map's textures. Private fields are read by reflection through
 * Game.Get, and game time is advanced with Run and RunUntil.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace TheWormings.Tests
{
    /// <summary>
    /// The worm actions: who may take them, the action panel's counts and what the actions do to the map.
    /// </summary>
    public class ActionTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test has its own game and working
        /// folder, removed in Dispose.
        /// </summary>
        private readonly Game game = new Game();

        public void Dispose()
        {
            game.Dispose();
        }

        /// <summary>
        /// The worm is built apart from any screen, with its state set directly, so setAction can
        /// be tested against that state alone.
        /// </summary>
        private static Worm WormIn(Worm.WormState state)
        {
            Worm worm = new Worm(0);
            worm.State = state;
            return worm;
        }

        [Fact]
        public void ActionsAreTakenOnlyByWormsThatCanTakeThem()
        {
            new GameScreen(game.Form, "Data/Levels/Meadow.ini");

            Worm blower = WormIn(Worm.WormState.Walking);
            Assert.True(blower.setAction(ActionID.Blow));
            Assert.Equal("Blow", blower.StateToString);
            // Once the worm is blowing, the same action is refused.
            Assert.False(blower.setAction(ActionID.Blow));
            Assert.False(WormIn(Worm.WormState.Falling).setAction(ActionID.Blow));

            Worm driller = WormIn(Worm.WormState.Walking);
            Assert.True(driller.setAction(ActionID.Drill));
            Assert.Equal(Worm.WormState.PreparingToDrill, driller.State);
            Assert.False(WormIn(Worm.WormState.Parachuting).setAction(ActionID.Drill));

            Worm stopper = WormIn(Worm.WormState.Walking);
            Assert.True(stopper.setAction(ActionID.Stop));
            Assert.Equal(Worm.WormState.Stopping, stopper.State);
            Assert.False(stopper.setAction(ActionID.Stop));
            Assert.False(WormIn(Worm.WormState.Falling).setAction(ActionID.Stop));

            Worm kamikaze = WormIn(Worm.WormState.Walking);
            Assert.True(kamikaze.setAction(ActionID.Explode));
            Assert.False(kamikaze.setAction(ActionID.Explode));
            Assert.False(WormIn(Worm.WormState.Splatting).setAction(ActionID.Explode));

            Worm faller = WormIn(Worm.WormState.Falling);
            Assert.True(faller.setAction(ActionID.Parachute));
            Assert.Equal(Worm.WormState.PreparingToParachute, faller.State);
            Assert.False(WormIn(Worm.WormState.Dead).setAction(ActionID.Parachute));

            // Null is never accepted as an action.
            Assert.False(WormIn(Worm.WormState.Walking).setAction(ActionID.Null));
        }

        [Fact]
        public void TheActionPanelCountsDownAndDisablesAUsedUpAction()
        {
            GameScreen screen = game.Play("Just walk");
            ActionPanel panel = Game.Get<ActionPanel>(screen, "actionPanel");
            RectangleF[] slots = Game.Get<RectangleF[]>(panel, "hotspots");
            int[] counts = Game.Get<int[]>(screen, "avaliableActions");

            // Clicks 5 pixels inside the Stop slot.
            Assert.True(panel.OnMouseDown(Game.Mouse(slots[(int)ActionID.Stop].X + 5, slots[(int)ActionID.Stop].Y + 5)));
            Assert.Equal(ActionID.Stop, panel.ActualSelection);
            panel.UpdateAvaliableActions(ActionID.Stop, false);
            // One use takes Stop from 2 to 1, and the selection stays on Stop while any remain.
            Assert.Equal(1, counts[(int)ActionID.Stop]);
            Assert.Equal(ActionID.Stop, panel.ActualSelection);
            panel.UpdateAvaliableActions(ActionID.Stop, false);
            panel.UpdateAvaliableActions(ActionID.Stop, false);
            // Three uses of a count of 2 leave 0, not a negative count, and the exhausted action
            // is deselected.
            Assert.Equal(0, counts[(int)ActionID.Stop]);
            Assert.Equal(ActionID.Null, panel.ActualSelection);

            Assert.False(panel.OnMouseDown(Game.Mouse(slots[(int)ActionID.Stop].X + 5, slots[(int)ActionID.Stop].Y + 5)));
            Assert.Equal(ActionID.Null, panel.ActualSelection);
            Assert.True(panel.OnMouseDown(Game.Mouse(slots[(int)ActionID.Drill].X + 5, slots[(int)ActionID.Drill].Y + 5)));
            Assert.Equal(ActionID.Drill, panel.ActualSelection);
            // Passing true gives a use back, so the Stop slot can be clicked again.
            panel.UpdateAvaliableActions(ActionID.Stop, true);
            Assert.True(panel.OnMouseDown(Game.Mouse(slots[(int)ActionID.Stop].X + 5, slots[(int)ActionID.Stop].Y + 5)));
            Assert.Equal(ActionID.Stop, panel.ActualSelection);
        }

        // Whether the map tile under the map point is empty (0x00FFFFFF)
        private static bool TileEmptyAt(GameScreen screen, int x, int y)
        {
            // The map is cut into 400x300 tiles indexed [row, column], and each tile's texels are
            // read as 300 rows of 400; for example, point (535, 398) is texel [98, 135] of tile
            // [1, 1].
            Texture tile = Game.Get<Texture[,]>(screen, "mapSplitImages")[y / 300, x / 400];
            uint[,] texels = (uint[,])tile.LockRectangle(typeof(uint), 0, LockFlags.ReadOnly, 300, 400);
            tile.UnlockRectangle(0);
            return texels[y % 300, x % 400] == 0x00ffffff;
        }

        [Fact]
        public void ADrillingWormDigsDownThroughTheFloor()
        {
            GameScreen screen = game.Play("Just walk");
            // Indexed [y, x]: row 410, column 350 is ground before drilling.
            bool[,] map = Game.Get<bool[,]>(screen, "booleanMap");
            Assert.True(map[410, 350]);

            Worm worm = game.GiveFirstWorm(screen, ControlMappingIndex.Drill);
            game.RunUntil(() => worm.State == Worm.WormState.Drilling, 5);
            // The column under the middle of the worm, where the hole should be.
            int x = (int)(worm.CollisionBox.X + worm.CollisionBox.Width / 2);
            game.Run(4);

            Assert.True(worm.CollisionBox.Bottom > 410);
            Assert.False(map[405, x]);
            Assert.True(TileEmptyAt(screen, x, 405));
            // One of the level's drills has been used.
            Assert.Equal(1, Game.Get<int[]>(screen, "avaliableActions")[(int)ActionID.Drill]);
        }

        [Fact]
        public void AKamikazeCountsDownThenBlowsACraterAndDies()
        {
            GameScreen screen = game.Play("Just walk");
            bool[,] map = Game.Get<bool[,]>(screen, "booleanMap");

            Worm worm = game.GiveFirstWorm(screen, ControlMappingIndex.Explode);
            // The countdown is shown in the state text while the worm keeps walking.
            Assert.Contains("Exploding", worm.StateToString);
            game.Run(7);
            Assert.Equal(Worm.WormState.Walking, worm.State);
            game.RunUntil(() => worm.State == Worm.WormState.Exploding, 2);
            int x = (int)(worm.CollisionBox.X + worm.CollisionBox.Width / 2);
            // Two more seconds let the explosion finish and the worm die.
            game.Run(2);

            Assert.Equal(Worm.WormState.Dead, worm.State);
            Assert.False(map[405, x]);
            Assert.True(TileEmptyAt(screen, x, 405));
        }

        [Fact]
        public void ABridgeIsPlacedOnlyWhereItFitsAndBecomesGround()
        {
            GameScreen screen = game.Play("Mind the gap");
            bool[,] map = Game.Get<bool[,]>(screen, "booleanMap");
            int[] counts = Game.Get<int[]>(screen, "avaliableActions");
            // The key selects the bridge action before the mouse is used.
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.Bridge]);

            screen.OnMouseMove(Game.Mouse(535, 400));          // into the floor
            // Moving the mouse is enough to recompute whether the bridge fits there.
            Assert.False(Game.Get<bool>(screen, "bridgeWellPlaced"));
            screen.OnMouseDown(Game.Mouse(535, 400));
            // A refused placement leaves the count at 3 and the map unchanged.
            Assert.Equal(3, counts[(int)ActionID.Bridge]);
            Assert.False(map[398, 535]);

            screen.OnMouseMove(Game.Mouse(535, 395));          // over the gap
            Assert.True(Game.Get<bool>(screen, "bridgeWellPlaced"));
            screen.OnMouseDown(Game.Mouse(535, 395));
            Assert.Equal(2, counts[(int)ActionID.Bridge]);
            // Placed 5 pixels higher, the bridge fits: the count drops to 2, and row 398 becomes
            // solid in the boolean map and drawn in the tile.
            Assert.True(map[398, 535]);
            Assert.False(TileEmptyAt(screen, 535, 398));

            // Run returns as soon as the top state changes, here to the completion screen within
            // 120 seconds.
            LevelCompletedScreen end = Assert.IsType<LevelCompletedScreen>(game.Run(120));
            Assert.Equal("LEVEL COMPLETED", Game.Get<string>(end, "title"));
        }

        [Fact]
        public void TheBridgeSlopeChangesByWheelAndKey()
        {
            GameScreen screen = game.Play("Mind the gap");
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.Bridge]);

            screen.OnMouseWheel(Game.Mouse(300, 300, System.Windows.Forms.MouseButtons.None, 120));
            // A wheel delta of +120 moves to slope 1; two steps of -120 go to 0 and then wrap to
            // 2, and the BridgeType key wraps 2 forward to 0, so there are three slopes.
            Assert.Equal(1, (int)Game.Get<object>(screen, "currentBridgeType"));
            screen.OnMouseWheel(Game.Mouse(300, 300, System.Windows.Forms.MouseButtons.None, -120));
            screen.OnMouseWheel(Game.Mouse(300, 300, System.Windows.Forms.MouseButtons.None, -120));
            Assert.Equal(2, (int)Game.Get<object>(screen, "currentBridgeType"));
            game.Key(game.Form.GameKeysMap[(int)ControlMappingIndex.BridgeType]);
            Assert.Equal(0, (int)Game.Get<object>(screen, "currentBridgeType"));
        }
    }
}
