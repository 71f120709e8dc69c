/*
 * Runs single worms on hand-made ground maps by calling Worm.Update directly with a fixed time
 * step, with no game screen playing a level. Maps are bool arrays indexed by row and then column,
 * with true for ground. Each starts as a floor at row 250, with blocks filled in or cut out. Each
 * test places a worm with WormAt, runs it for some seconds, and checks its state, facing, position
 * or collision box.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Xunit;

namespace TheWormings.Tests
{
    /// <summary>
    /// A worm's states and collisions on small maps (true is ground).
    /// </summary>
    public class WormTests : IDisposable
    {
        /// <summary>
        /// The game supplies the form that the GameScreen below is built on.
        /// </summary>
        private readonly Game game = new Game();
        /// <summary>
        /// A shared empty list, used whenever a test passes no stoppers.
        /// </summary>
        private readonly List<Worm> noStoppers = new List<Worm>();

        public WormTests()
        {
            // The screen itself is thrown away. Only its constructor's work is needed, before any
            // worm is made.
            new GameScreen(game.Form, "Data/Levels/Meadow.ini");     // loads the worm sheet's cells
        }

        public void Dispose()
        {
            game.Dispose();
        }

        // A 400x300 map with its floor at row 250
        private static bool[,] Map()
        {
            // Rows come first: 300 rows tall and 400 columns wide.
            bool[,] map = new bool[300, 400];
            Fill(map, 0, 250, 400, 300);
            return map;
        }

        /// <summary>
        /// Right and bottom are exclusive, and passing false cuts a hole instead of adding ground.
        /// </summary>
        private static void Fill(bool[,] map, int left, int top, int right, int bottom, bool ground = true)
        {
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                    map[y, x] = ground;
        }

        // A walking worm standing with its feet on the given row
        private static Worm WormAt(float x, int floorRow)
        {
            Worm worm = new Worm(0);
            // The feet are 32 pixels below Position, so a floor at row 250 gives Y 218.
            worm.Position = new Vector2(x, floorRow - 32);
            return worm;
        }

        private void Update(Worm worm, bool[,] map, float seconds, List<Worm> stoppers = null)
        {
            // Steps of 0.05 seconds, about 100 of them for 5 seconds. The loop stops early once
            // the worm has left the map.
            for (float t = 0; t < seconds && !worm.IsOutOfMap; t += 0.05f)
                worm.Update(0.05f, map, stoppers ?? noStoppers);
        }

        [Fact]
        public void WalksOnTheFloorAndTurnsAtWallsAndMapEdges()
        {
            bool[,] map = Map();
            // A wall 10 pixels wide and 100 high stands on the floor at x 200.
            Fill(map, 200, 150, 210, 250);
            Worm worm = WormAt(100, 250);

            Update(worm, map, 5);
            // In 5 seconds the worm goes from 100 to 160, 12 pixels a second, checked to whole
            // pixels.
            Assert.Equal(160, worm.XPosition, 0);
            Assert.Equal(Worm.WormState.Walking, worm.State);
            Update(worm, map, 10);
            // Ten more seconds take it into the wall, where it turns left and stays between the
            // map's left edge and the wall.
            Assert.True(worm.XScale < 0);
            Assert.InRange(worm.XPosition, 0, 200);

            Worm atTheEdge = WormAt(30, 250);
            // Flipped to face left near the edge, it must turn at the map's left edge.
            atTheEdge.XFlip();
            Update(atTheEdge, map, 5);
            Assert.True(atTheEdge.XScale > 0);
            Assert.InRange(atTheEdge.XPosition, 0, 100);
        }

        private static void AssertStandsOn(int row, Worm worm)
        {
            // The collision box's bottom must be within one pixel of the row.
            Assert.InRange(worm.CollisionBox.Bottom, row - 1, row + 1);
        }

        [Fact]
        public void ClimbsALowStep()
        {
            bool[,] map = Map();
            // A step only 6 pixels high runs from x 200 to the right edge, and the worm walks up
            // it rather than turning.
            Fill(map, 200, 244, 400, 250);
            Worm worm = WormAt(150, 250);

            Update(worm, map, 10);
            Assert.True(worm.XScale > 0);
            Assert.True(worm.CollisionBox.Left > 200);
            AssertStandsOn(244, worm);
        }

        [Fact]
        public void FallsAShortWayAndWalksOnButSplatsFallingFar()
        {
            bool[,] map = Map();
            // One ledge sits 50 pixels above the floor and another 190 pixels above it, both
            // ending at x 100.
            Fill(map, 0, 200, 100, 250);
            Fill(map, 0, 60, 100, 70);
            Worm low = WormAt(70, 200);
            Worm high = WormAt(70, 60);

            Update(low, map, 3);
            Update(high, map, 3);
            // At 3 seconds the worm from the high ledge is still in the air, while the low one has
            // landed and walks on.
            Assert.Equal(Worm.WormState.Falling, high.State);
            Assert.Equal(Worm.WormState.Walking, low.State);
            AssertStandsOn(250, low);

            Update(high, map, 5);
            Assert.Equal(Worm.WormState.Dead, high.State);
        }

        [Fact]
        public void LeavesTheMapFallingPastItsBottom()
        {
            bool[,] map = Map();
            // All ground is cut out from x 150 rightwards, so the worm walks into a gap with no
            // floor.
            Fill(map, 150, 250, 400, 300, false);
            Worm worm = WormAt(100, 250);

            Update(worm, map, 20);
            Assert.True(worm.IsOutOfMap);
        }

        [Fact]
        public void AParachuteLandsAWormSafelyFromHigh()
        {
            bool[,] map = Map();
            Fill(map, 0, 60, 100, 70);
            Worm worm = WormAt(70, 60);

            // setAction returns true when the worm takes the action.
            Assert.True(worm.setAction(ActionID.Parachute));
            Update(worm, map, 3);
            Assert.Equal(Worm.WormState.Parachuting, worm.State);
            // Under the parachute, the 190-pixel drop ends with the worm standing on the floor.
            Update(worm, map, 30);
            Assert.Equal(Worm.WormState.Walking, worm.State);
            AssertStandsOn(250, worm);
        }

        [Fact]
        public void AStopperTurnsWalkersBack()
        {
            bool[,] map = Map();
            Worm stopper = WormAt(200, 250);
            // The stopper is never updated here. It only stands where it was placed and is passed
            // to the walker's updates.
            Assert.True(stopper.setAction(ActionID.Stop));
            Worm walker = WormAt(100, 250);

            Update(walker, map, 15, new List<Worm> { stopper });
            Assert.True(walker.XScale < 0);
            // The walker turns before its box reaches the stopper's.
            Assert.True(walker.CollisionBox.Right < stopper.CollisionBox.Left);
        }

        [Fact]
        public void AWinningWormReachesItsGoalAfterItsCelebration()
        {
            Worm worm = WormAt(100, 250);
            worm.State = Worm.WormState.Winning;

            Update(worm, Map(), 1);
            // One second is not enough for the celebration to end, but six seconds in all are.
            Assert.False(worm.IsOnGoal);
            Update(worm, Map(), 5);
            Assert.True(worm.IsOnGoal);
        }
    }
}
