/*
 * A worm sprite driven by a state machine over the WormState values, moving over a boolean terrain
 * map indexed as [row, column]. Assigning State is the single transition point: it applies
 * per-state side effects, selects the animation frame range from stateCells and resets velocity
 * for the new state. Each Update counts down blow, drill and explosion timers, speeds up falls,
 * moves the worm through world collision and then stopper collision, and advances the state once
 * the animation reaches its end cell. setAction turns player commands into immediate transitions
 * or pending flags that Update and the collision checks act on later. The static sprite sheet,
 * stateCells and configuration must be set before any Worm is constructed, because the constructor
 * already assigns State.
 */
namespace TheWormings {
	using Nini.Config;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX.DirectSound;
	using System.Collections.Generic;
	using System.Drawing;
	public class Worm : AnimatedSprite {
		/// <summary>
		/// Shared by every worm and assigned from outside through the static properties further
		/// down.
		/// </summary>
		private static Texture spriteSheet;
		private static BitmapFont highlightFont;
		private static float highlightSize;
		/// <summary>
		/// While falling, every full 0.20 s adds 6 to the downward speed, as applied in Update.
		/// </summary>
		private static readonly float fallSpeedIncrPeriod = 0.20f;
		/// <summary>
		/// Seconds a worm keeps blowing or drilling before Update moves it to the matching BackFrom
		/// state.
		/// </summary>
		private static readonly float blowDrillPeriod = 12.0f;
		/// <summary>
		/// Seconds between an accepted Explode action and the switch to Exploding.
		/// </summary>
		private static readonly float explosionCountdown = 8.0f;
		private static bool[,] explosionMask;
		private static SecondaryBuffer[] soundbanks;
		public enum SoundBanksID {Blow, Drill, Explosion, Winner, Stupid, None};
		/// <summary>
		/// First and last sprite-sheet cell of one state's animation; base.Update plays from
		/// startCell towards endCell.
		/// </summary>
		public struct StartEndCellPair {
			public int startCell, endCell;
		}
		/// <summary>
		/// One entry per WormState, indexed by the enum's integer value, so the enum order must
		/// match this array.
		/// </summary>
		private static StartEndCellPair[] stateCells;
		/// <summary>
		/// Integer values index stateCells, so reordering members changes which animation each
		/// state plays.
		/// </summary>
		public enum WormState: int {Walking, Blowing, Falling, Drilling, Parachuting, Stopping, Exploding, Splatting,
			PreparingToDrill, PreparingToBlow, PreparingToParachute, BackFromDrilling, BackFromBlowing, BackFromParachuting,
			Dead, Winning};
		private WormState state;
		/// <summary>
		/// Holds speed along the facing direction, with X non-negative; Update mirrors it by the
		/// sign of XScale and YScale before moving.
		/// </summary>
		private Vector2 velocity;
		/// <summary>
		/// A value of -1 means no timer is running; both timers are decremented together in Update.
		/// </summary>
		private float remainingActionTime = -1.0f, remainingExplosionTime = -1.0f;
		/// <summary>
		/// Assigning any value, even the current one, restarts that state's animation and velocity.
		/// </summary>
		public WormState State {
			get {return state;}
			set {
				// Cleared on every transition so only an active fall keeps its starting height.
				fallPointY = 0.0f;
				switch (value) {
					// Entering Stopping turns the worm around.
					case WormState.Stopping: XFlip(); break;
					case WormState.Blowing: case WormState.Drilling: firstDrillBlow = true; break;
					case WormState.Dead: secondsPerFrame = 0.25f; break;
					// Nudges the sprite by 3 or -2 pixels depending on facing so the winning
					// animation lines up.
					case WormState.Winning: XPosition += (XScale > 0.0f ? 3 : -2); break;
					// Records the fall's starting height for the 32-pixel parachute check in
					// Update and restarts the fall-speed accumulator.
					case WormState.Falling: fallPointY = YPosition; lastFallSpeedUpdate = 0.0f; break;
					case WormState.Parachuting: break;
				}
				// Must be assigned before UpdateVelocity, which switches on the new state.
				state = value;
				if (state == WormState.Drilling || state == WormState.Blowing) remainingActionTime = blowDrillPeriod;
				startCell = stateCells[(int)state].startCell;
				endCell = stateCells[(int)state].endCell;
				currentFrame = startCell;
				UpdateVelocity();
			}
		}
		public Vector2 Velocity {
			get {return velocity;}
			set {velocity = value;}
		}
		private int id;
		private bool waitingToBlow = false, isAbleToParachute = false;
		private bool isGoingToExplode;
		public int ID {get {return id;}}
		/// <summary>
		/// Hand-tuned per-state rectangle for the highlight. When XScale is negative the sprite is
		/// mirrored around XPosition, so the box extends left by cellWidth. Example for Walking
		/// with cellWidth 32: facing right it starts at XPosition + 5, facing left at XPosition -
		/// 29, width 21 in both cases.
		/// </summary>
		public RectangleF HighlightBox {
			get {
				switch (state) {
					case WormState.Walking: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 3f, YPosition + 6, cellWidth - 2 * 5.5f, cellHeight - 5);
					case WormState.Winning: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 3f, YPosition + 3, cellWidth - 2 * 5.5f, cellHeight - 2);
					case WormState.PreparingToBlow: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 2f, YPosition + 6, (XScale > 0) ? cellWidth - 2 * 5f : cellWidth - 9, cellHeight - 5);
					case WormState.Blowing: return new RectangleF((XScale > 0) ? XPosition + 4f : XPosition - cellWidth + 1f, YPosition + 5, cellWidth - 5, cellHeight - 4);
					case WormState.BackFromBlowing: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 2f, YPosition + 6, (XScale > 0) ? cellWidth - 2 * 5f : cellWidth - 9, cellHeight - 5);
					case WormState.PreparingToDrill: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 6f, YPosition + 6, (XScale > 0) ? cellWidth - 2 * 5.5f : cellWidth - 2 * 5.75f, cellHeight - 6);
					case WormState.Drilling: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 6f, YPosition + 6, (XScale > 0) ? cellWidth - 2 * 5.5f : cellWidth - 2 * 5.75f, cellHeight - 6);
					case WormState.BackFromDrilling: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 6f, YPosition + 6, (XScale > 0) ? cellWidth - 2 * 5.5f : cellWidth - 2 * 5.75f, cellHeight - 6);
					case WormState.Falling: return new RectangleF((XScale > 0) ? XPosition + 8f : XPosition - cellWidth + 2f, YPosition + 6, (XScale > 0) ? cellWidth - 8 : cellWidth - 13, cellHeight - 5);
					case WormState.Dead: return new RectangleF((XScale > 0) ? XPosition + 7f : XPosition - cellWidth + 10f, YPosition + 6, (XScale > 0) ? cellWidth - 2 * 8.75f : cellWidth - 14, cellHeight - 6);
					case WormState.Exploding: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 5f, YPosition + 8, cellWidth - 11, cellHeight - 4);
					case WormState.Stopping: return new RectangleF((XScale > 0) ? XPosition + 7f : XPosition - cellWidth + 4f, YPosition + 6, cellWidth - 2 * 6f, cellHeight - 5);
					case WormState.Splatting: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 5f, YPosition + 8, cellWidth - 11, cellHeight - 4);
					case WormState.Parachuting: case WormState.PreparingToParachute: case WormState.BackFromParachuting: return new RectangleF((XScale > 0) ? XPosition + 2f : XPosition - cellWidth + 2f, YPosition + 1, cellWidth - 2 * 2, cellHeight);
					default: return RectangleF.Empty;
				}
			}
		}
		/// <summary>
		/// Per-state hitbox used by every collision check in this class. Its offsets follow the
		/// same mirroring rule as HighlightBox, and it is recomputed on each access, so it shifts
		/// as soon as Position or state changes.
		/// </summary>
		public RectangleF CollisionBox {
			get {
				switch (state) {
					case WormState.Walking:
						int strideWidth = 0;
						// Walking frames 5 to 9 widen the box by 2 pixels towards the front.
						if (currentFrame > 4 && currentFrame < 10) strideWidth = 2;
						return new RectangleF((XScale > 0) ? XPosition + 9 : XPosition - cellWidth + 7.5f - strideWidth, YPosition + 10, (XScale > 0) ? cellWidth - 2 * 7 + strideWidth : cellWidth - 13.5f, cellHeight - 10);
					case WormState.Winning: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 3f, YPosition + 6, cellWidth - 2 * 5.5f, cellHeight - 5);
					case WormState.PreparingToBlow: return new RectangleF((XScale > 0) ? XPosition + 9 : XPosition - cellWidth + 7.5f, YPosition + 10, (XScale > 0) ? cellWidth - 2 * 7 : cellWidth - 13.5f, cellHeight - 9);
					case WormState.Blowing: return new RectangleF((XScale > 0) ? XPosition + 8f : XPosition - cellWidth + 2f, YPosition + 5, (XScale > 0) ? cellWidth - 9 : cellWidth - 10, cellHeight - 5);
					case WormState.BackFromBlowing: return new RectangleF((XScale > 0) ? XPosition + 7f : XPosition - cellWidth + 3f, YPosition + 6, (XScale > 0) ? cellWidth - 14 : cellWidth - 10, cellHeight - 6);
					case WormState.PreparingToDrill: return new RectangleF((XScale > 0) ? XPosition + 7f : XPosition - cellWidth + 10f, YPosition + 6, (XScale > 0) ? cellWidth - 17.5f : cellWidth - 17.5f, cellHeight - 6);
					case WormState.Drilling: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 6f, YPosition + 6, (XScale > 0) ? cellWidth - 11.5f : cellWidth - 11.5f, cellHeight - 6);
					case WormState.BackFromDrilling: return new RectangleF((XScale > 0) ? XPosition + 7f : XPosition - cellWidth + 10f, YPosition + 6, (XScale > 0) ? cellWidth - 17.5f : cellWidth - 17.5f, cellHeight - 6);
					case WormState.Falling: return new RectangleF((XScale > 0) ? XPosition + 8.8f : XPosition - cellWidth + 2.8f, YPosition + 6.5f, (XScale > 0) ? cellWidth - 8.8f : cellWidth - 13.8f, cellHeight - 4.5f);
					case WormState.Dead: return new RectangleF((XScale > 0) ? XPosition + 11 : XPosition - cellWidth + 11, YPosition + 6, (XScale > 0) ? cellWidth * .25f : cellWidth * .25f, cellHeight - 5.5f);
					case WormState.Exploding: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 5f, YPosition + 8, cellWidth - 11, cellHeight - 4);
					case WormState.Stopping: return new RectangleF((XScale > 0) ? XPosition + 9f : XPosition - cellWidth + 7f, YPosition + 6, (XScale > 0) ? cellWidth - 17.5f : cellWidth - 17.5f, cellHeight - 6);
					case WormState.Splatting: return new RectangleF((XScale > 0) ? XPosition + 5f : XPosition - cellWidth + 5f, YPosition + 8, cellWidth - 11, cellHeight - 4);
					case WormState.Parachuting:
						// Frame index relative to the parachute animation's start; frames before 7
						// and after 22 shift the box 8 pixels right or 4 left.
						int parachuteFrame = currentFrame - startCell;
						float pushX = 0;
						if (parachuteFrame < 7 || parachuteFrame > 22) pushX = (XScale > 0) ? 8 : -4;
						return new RectangleF(((XScale > 0) ? XPosition + 7f : XPosition - cellWidth + 6f) + pushX, YPosition + 8, cellWidth / 4 + 1, cellHeight - 5);
					case WormState.PreparingToParachute: case WormState.BackFromParachuting: return new RectangleF((XScale > 0) ? XPosition + 9 : XPosition - cellWidth + 7.5f, YPosition + 10, (XScale > 0) ? cellWidth - 2 * 7 : cellWidth - 13.5f, cellHeight - 9);
					default: return RectangleF.Empty;
				}
			}
		}
		/// <summary>
		/// Y where the current fall began; Update compares the drop from here against 32 pixels.
		/// </summary>
		private float fallPointY;
		/// <summary>
		/// Set to true on every entry into Blowing or Drilling; outside code reads and clears it
		/// through FirstDrillBlow.
		/// </summary>
		private bool firstDrillBlow;
		private bool isOnGoal;
		private bool outOfMap;
		private SecondaryBuffer currentSoundBank;
		/// <summary>
		/// Counts down each time Update finds the Winning animation at its end cell; once it
		/// reaches zero, the next pass sets isOnGoal.
		/// </summary>
		private int winningRep = 3;
		private SoundBanksID currentSBID = SoundBanksID.None;
		/// <summary>
		/// Stays -1 until outside code assigns a buffer position.
		/// </summary>
		private int currentBufferPosition = -1;
		/// <summary>
		/// Builds a status label. Walk-like states list pending flags joined by "/", for example
		/// waitingToBlow plus an explosion with 5.7 s left gives "Blow/Exploding (5s)", because the
		/// cast truncates.
		/// </summary>
		public string StateToString {
			get {
				string ret = "";
				switch (state) {
					case WormState.Walking: case WormState.BackFromDrilling: case WormState.BackFromBlowing: case WormState.BackFromParachuting:
						if (waitingToBlow) ret = "Blow";
						if (isAbleToParachute) ret += ((ret.Length > 0) ? "/" : "") + "Parachute";
						if (isGoingToExplode) ret += ((ret.Length > 0) ? "/" : "") + "Exploding (" + (int)remainingExplosionTime + "s)";
						if (ret.Length == 0) ret = "Walk";
						return ret;
					case WormState.Blowing: case WormState.PreparingToBlow: ret = "Blow"; break;
					case WormState.Falling: ret = "Fall"; break;
					case WormState.Drilling: case WormState.PreparingToDrill: ret = "Drill"; break;
					case WormState.Parachuting: case WormState.PreparingToParachute: ret = "Parachute"; break;
					case WormState.Exploding: return "Exploding";
					case WormState.Winning: return "Winner";
					case WormState.Splatting: case WormState.Dead: return "Dead";
					case WormState.Stopping: return "Stop";
				}
				// Other active states also report an armed parachute or a running countdown after
				// their own label.
				if (isAbleToParachute && ret != "Parachute") ret += "/Parachute";
				if (isGoingToExplode && ret != "Exploding") ret += "/Exploding (" + (int)remainingExplosionTime + "s)";
				return ret;
			}
		}
		public bool IsOnGoal {get {return isOnGoal;}}
		public SecondaryBuffer CurrentSoundBank {get {return currentSoundBank;} set {currentSoundBank = value;}}
		public SoundBanksID CurrentSoundBankID {get {return currentSBID;} set {currentSBID = value;}}
		public int CurrentSoundBufferPos {get {return currentBufferPosition;} set {currentBufferPosition = value;}}
		public bool IsOutOfMap {get {return outOfMap;}}
		public bool FirstDrillBlow {get {return firstDrillBlow;} set {firstDrillBlow = value;}}
		public static Texture WormSpritesheet {get {return spriteSheet;} set {spriteSheet = value;}}
		public static SecondaryBuffer[] SoundBanks {get {return soundbanks;} set {soundbanks = value;}}
		public static StartEndCellPair[] StateCells {set {stateCells = value;}}
		public static BitmapFont HighlightFont {get {return highlightFont;} set {highlightFont = value;}}
		public static float HighlightSize {get {return highlightSize;} set {highlightSize = value;}}
		public static int AvaliableActions {get {return 6;}}
		public static int StatesNumber {get {return 17;}}
		public static bool[,] ExplosionMask {get {return explosionMask;} set {explosionMask = value;}}
		#region Methods
		/// <summary>
		/// Frame size, sheet layout and frame time come from the "Animations" config section;
		/// assigning State indexes stateCells, so that array must already be set.
		/// </summary>
		public Worm (int ID) {
			IConfigSource settings = Wormings.Settings;
			cellWidth = settings.Configs["Animations"].GetInt("CellWidth");
			cellHeight = settings.Configs["Animations"].GetInt("CellHeight");
			numColumns = settings.Configs["Animations"].GetInt("SpriteSheetColumns");
			secondsPerFrame = settings.Configs["Animations"].GetFloat("SecondsPerFrame");
			State = WormState.Walking;
			id = ID;
			currentFrame = startCell;
		}
		/// <summary>
		/// Per-frame step in a fixed order: timers, fall acceleration, collision-checked movement,
		/// animation, then end-of-animation transitions.
		/// </summary>
		public void Update (float elapsedTime, bool[,] booleanMap, List<Worm> stoppers) {
			// The explosion check comes first, so a running countdown that expires overrides a
			// blow or drill ending in the same tick.
			if (state == WormState.Blowing || state == WormState.Drilling || isGoingToExplode) {
				remainingActionTime -= elapsedTime;
				remainingExplosionTime -= elapsedTime;
				if (isGoingToExplode && remainingExplosionTime < 0) {
					isGoingToExplode = false;
					State = WormState.Exploding; highlightedDraw = false;
				} else if (remainingActionTime < 0) {
					if (state == WormState.Blowing) State = WormState.BackFromBlowing;
					else if (state == WormState.Drilling) State = WormState.BackFromDrilling;
				}
			}
			// Converts per-second speed into this tick's displacement.
			Vector2 expectedVel = velocity * elapsedTime;
			if (state == WormState.Falling) {
				// An armed parachute opens once the worm has dropped more than 32 pixels since the
				// fall began; the X shift realigns it with the parachute frames.
				if (YPosition - fallPointY > 32.0f && isAbleToParachute) {
					XPosition += (XScale > 0f ? 12f : -11.5f);
					State = WormState.PreparingToParachute;
				} else {
					lastFallSpeedUpdate += elapsedTime;
					if (lastFallSpeedUpdate >= fallSpeedIncrPeriod) {
						// Applies every whole period that has elapsed and keeps the remainder; for
						// example 0.45 s accumulated gives 2 periods, +12 to Y speed, leaving 0.05
						// s.
						int nearestPeriod = (int)(lastFallSpeedUpdate / fallSpeedIncrPeriod);
						velocity.Y += nearestPeriod * 6f;
						lastFallSpeedUpdate -= nearestPeriod * fallSpeedIncrPeriod;
					}
				}
			}
			// Velocity is stored facing right and down; negative scales mean the sprite is
			// mirrored, so the movement is mirrored too.
			if (XScale < 0f) expectedVel.X *= -1f;
			if (YScale < 0f) expectedVel.Y *= -1f;
			// The collision checks may change state, facing and position themselves before this
			// displacement is added.
			Position += DetermineVelocity(booleanMap, expectedVel, stoppers);
			base.Update(elapsedTime);
			// Transitions that wait for the current animation to finish playing.
			if (currentFrame == endCell) switch (state) {
				case WormState.Dead: break;
				case WormState.PreparingToBlow: State = WormState.Blowing; break;
				case WormState.PreparingToDrill: State = WormState.Drilling; break;
				case WormState.PreparingToParachute: State = WormState.Parachuting; break;
				case WormState.Winning: if (winningRep > 0) winningRep--; else isOnGoal = true; break;
				// Rounds Y down to a whole pixel before the Dead animation starts.
				case WormState.Exploding: case WormState.Splatting: YPosition = (int)YPosition; State = WormState.Dead; break;
				case WormState.BackFromDrilling: case WormState.BackFromBlowing: case WormState.BackFromParachuting: State = WormState.Walking; break;
			}
		}
		/// <summary>
		/// Sets base speeds per state, in pixels per second, and covers every WormState member.
		/// Falling starts at 48 and Update raises it; above 92 a landing splats, which takes eight
		/// 0.2 s periods, 48 + 48 = 96.
		/// </summary>
		private void UpdateVelocity () {
			switch (state) {
				case WormState.Walking: velocity = new Vector2(12f, 0f); break;
				case WormState.Blowing: velocity = new Vector2(7.5f, 0f); break;
				case WormState.Falling: velocity = new Vector2(0f, 48f); break;
				case WormState.Drilling: velocity = new Vector2(0f, 6.5f); break;
				case WormState.Parachuting: case WormState.PreparingToParachute: velocity = new Vector2(0f, 10f); break;
				case WormState.Stopping: case WormState.Exploding: case WormState.Splatting:
				case WormState.PreparingToDrill: case WormState.PreparingToBlow:
				case WormState.BackFromDrilling: case WormState.BackFromBlowing: case WormState.BackFromParachuting:
				case WormState.Dead: case WormState.Winning: velocity = new Vector2(0f, 0f); break;
			}
		}
		public void Draw (Microsoft.DirectX.Direct3D.Sprite batch) {
			Draw(batch, spriteSheet);
		}
		/// <summary>
		/// Winning worms ignore terrain and stoppers; otherwise terrain is resolved first and its
		/// result is checked against stoppers.
		/// </summary>
		private Vector2 DetermineVelocity (bool[,] booleanMap, Vector2 expectedVel, List<Worm> stoppers) {
			if (state == WormState.Winning) return expectedVel;
			return CheckStopperCollision(stoppers, CheckWorldCollision(booleanMap, expectedVel));
		}
		/// <summary>
		/// Adjusts this tick's displacement against the terrain in two phases. The horizontal phase
		/// probes the column at the leading edge plus the planned move, scanning down from just
		/// above the box top. The vertical phase probes the row under the box for floor.
		/// </summary>
		private Vector2 CheckWorldCollision (bool[,] map, Vector2 expectedVel) {
			Vector2 bestVel = expectedVel;
			/*						X collision					*/
			if (state != WormState.PreparingToDrill && state != WormState.Drilling) {
				// Row index Y, column index X: GetLength(1) is the map width and GetLength(0) its
				// height.
				int X = (int)(((XScale > 0) ? CollisionBox.Right : CollisionBox.X) + expectedVel.X), Y = (int)CollisionBox.Top - 1;
				bool wallCollision = false, 
					floorCollision = false,
					mapOutsideX = false,
					collideX = false;
				// Being near a map edge counts as a collision; for example with width 800 and
				// cellWidth 32, facing right collides once X exceeds 793.92.
				if (Y < 1 || (XScale > 0 && X > map.GetLength(1) - cellWidth * .19f || XScale < 0 && X < 2)) {
					wallCollision = floorCollision = collideX = true;
					if (XScale > 0 && X > map.GetLength(1) - CellWidth * .19f || XScale < 0 && X < 2) mapOutsideX = true;
				}
				// Stops at the first solid pixel or once the scan passes the box bottom; Y ends
				// one row below the last row checked.
				while (!floorCollision && Y < map.GetLength(0)) {
					if (map[Y, X]) {
						collideX = floorCollision = true;
					} else if (Y >= CollisionBox.Bottom) {
						floorCollision = true;
					}
					Y++;
				}
				if (collideX) {
					if (mapOutsideX) {
						bestVel.X = 0;
						XFlip();
						wallCollision = false;
					} else if (state != WormState.Blowing) {
						// A solid pixel found higher than half the box height is treated as a
						// wall; a lower one is a step, climbed by moving up 0.45. Example with
						// height 22 and bottom 100: a hit at row 85 leaves Y = 86, and 14 > 11
						// makes it a wall.
						if (Y < CollisionBox.Bottom) {
							if (CollisionBox.Bottom - Y > CollisionBox.Height * .5f) wallCollision = true;
							else bestVel.Y -= 0.45f;
						}
						if (wallCollision) {
							// A queued blow turns the wall into the start of blowing instead of a
							// turn.
							if (waitingToBlow) {
								State = WormState.PreparingToBlow;
								waitingToBlow = false;
							} else if (state != WormState.Blowing && state != WormState.PreparingToBlow) {
								bestVel.X = 0;
								XFlip();
								// After turning, the worm also moves 3 pixels in its new facing
								// direction.
								if (XScale > 0) XPosition += 3;
								else XPosition -= 3;
								wallCollision = false;
							}
						}
					}
				}
			}
			/*						Y collision					*/
			switch (state) {
				// States not listed here skip the vertical check entirely.
				case WormState.Walking: case WormState.Blowing: case WormState.Falling: case WormState.Drilling: case WormState.Parachuting: case WormState.Stopping:
				case WormState.PreparingToDrill: case WormState.PreparingToBlow: case WormState.PreparingToParachute: case WormState.Dead:
				// Drilling and Dead probe the full box width; other states probe only the leading
				// 55%, for example 9 columns of an 18-pixel box.
				float yScaler = state == WormState.Drilling || state == WormState.Dead ? 1f : .55f;
					// Facing right, the probe starts that fraction back from the right edge;
					// facing left it starts at the box's left edge.
					int x = (int)(((XScale > 0) ? CollisionBox.Right - CollisionBox.Width * yScaler : CollisionBox.X));
					// Drilling probes one row higher, inside its own box.
					int y = (int)((state == WormState.Drilling) ? CollisionBox.Bottom - 1f : CollisionBox.Bottom);
				// Reaching the map's bottom flags the worm as out of the map and cancels vertical
				// movement for this tick.
				if (y >= map.GetLength(0)) {
					outOfMap = true;
					bestVel.Y = 0;
					return bestVel;
				} else {
					bool floorCollision = false;
					for (int i = 0; !floorCollision && i < (int)(CollisionBox.Width * yScaler); i++) {
						if (map[y, x + i]) floorCollision = true;
					}
					if (!floorCollision) {
						// fall
						if (state == WormState.Walking || state == WormState.Blowing || state == WormState.Drilling) {
							// Looks up to 7 rows below the probe row for ground, with the map's
							// bottom counting as ground. If no column finds any, n ends at 8 and
							// the worm starts falling; otherwise a walking or blowing worm sinks
							// 0.9 pixels.
							bool floorNear = false; int i2 = 0, n = 1;
							for (; !floorNear && i2 < (int)(CollisionBox.Width * yScaler); i2++) {
								for (n = 1; n < 8; n++) {
									if (y + n >= map.GetLength(0) || map[y + n, x + i2]) {
										floorNear = true;
										break;
									}
								}
							}
							if (n >= 8) State = WormState.Falling;
						else if (state != WormState.Drilling) bestVel.Y = .9f;
						} else if (state == WormState.Dead || state == WormState.Stopping) {
							// Dead and stopping worms drop 6 pixels per tick, independent of
							// elapsed time.
							bestVel.Y += 6f;
						}
					} else {
						// floor
						if (state == WormState.Falling) {
							// Landing faster than 92 cancels any countdown and splats; slower
							// landings resume walking.
							if (velocity.Y > 92f) {
								isGoingToExplode = false;
								highlightedDraw = false;
								State = WormState.Splatting;
							}
							else {
								State = WormState.Walking;
							}
						}
						else if (state == WormState.Parachuting) {State = WormState.BackFromParachuting; AdjustYPosition(map);}
						else if (state == WormState.Dead || state == WormState.Stopping) {bestVel.Y = 0f; AdjustYPosition(map);}
					}
				}
				break;
			}
			return bestVel;
		}
		/// <summary>
		/// Moves the worm vertically so its box bottom rests on the ground under a span of columns
		/// chosen per state. The span is empty for states other than Dead, Stopping and
		/// BackFromParachuting, and it is only called in those states. It searches row by row,
		/// upwards if the first row already holds solid and downwards otherwise, until a row in the
		/// span holds solid; y ends one step past that row, and the worm moves by y minus the
		/// bottom. Example going down: bottom 100 and solid at row 104 leave y = 105, a shift of 5.
		/// </summary>
		private void AdjustYPosition (bool[,] map) {
			int x = 0, endX = 0;
			switch (state) {
				case WormState.Dead:
					x = (int)(CollisionBox.X + CollisionBox.Width * .4f);
					endX = (int)(x + CollisionBox.Width * .2f);
					break;
				case WormState.Stopping: case WormState.BackFromParachuting:
					x = (int)(CollisionBox.X + CollisionBox.Width * ((XScale > 0) ? .05f : .55f));
					endX = (int)(x + CollisionBox.Width * .45f);
					break;
			}
			int y = (int)CollisionBox.Bottom + 1;
			bool found = false, moveToCeiling = false;
			for (int i = x; i < endX; i++) {
				if (map[y, i]) {
					moveToCeiling = true;
					break;
				}
			}
			int step = moveToCeiling ? -1 : 1;
			while (!found) {
				for (int i = x; i < endX; i++) {
					if (map[y, i]) {
						found = true;
						break;
					}
				}
				y += step;
			}
			YPosition += (int)(y - CollisionBox.Bottom);
		}
		/// <summary>
		/// Returns whether the action was accepted. Blow and Parachute may only arm a flag, while
		/// Drill, Stop and a mid-fall Parachute change state at once.
		/// </summary>
		public bool setAction (ActionID actionID) {
			bool ret = false;
			switch (actionID) {
				case ActionID.Blow:
					if (!waitingToBlow && state != WormState.Blowing && state != WormState.Dead && state != WormState.Falling && state != WormState.PreparingToBlow &&
						state != WormState.Splatting && state != WormState.Stopping) {
						// Blowing waits until the worm next meets a wall in CheckWorldCollision.
						waitingToBlow = true;
						ret = true;
					}
					break;
				case ActionID.Drill:
					if (state != WormState.Drilling && state != WormState.Dead && state != WormState.Falling && state != WormState.PreparingToDrill &&
						state != WormState.Splatting && state != WormState.Stopping && state != WormState.Parachuting && state != WormState.PreparingToParachute) {
						State = WormState.PreparingToDrill;
						ret = true;
					}
					break;
				case ActionID.Explode:
					if (!isGoingToExplode)
						if (state == WormState.Walking || state == WormState.Falling || state == WormState.BackFromBlowing || state == WormState.BackFromDrilling || state == WormState.BackFromParachuting) {
							// Starts the 8-second countdown that Update converts into Exploding.
							highlightedDraw = true;
							isGoingToExplode = true;
							ret = true;
							remainingExplosionTime = explosionCountdown;
						}
					break;
				case ActionID.Parachute:
					if (!isAbleToParachute && state != WormState.Parachuting && state != WormState.PreparingToParachute &&
						state != WormState.Dead && state != WormState.Splatting && state != WormState.Stopping) {
						// A falling worm opens the parachute immediately; otherwise the flag arms
						// it for a later fall, and nothing in this class clears it again.
						if (state == WormState.Falling) {
							State = WormState.PreparingToParachute;
							XPosition += (XScale > 0f ? 5f : -5.5f);
							isAbleToParachute = true;
						} else {
							isAbleToParachute = true;
						}
						ret = true;
					}
					break;
				case ActionID.Stop:
					if (state != WormState.Stopping && state != WormState.Dead && state != WormState.Falling && state != WormState.Splatting) {
						// The State setter turns the worm around when entering Stopping.
						State = WormState.Stopping;
						ret = true;
					}
					break;
			}
			return ret;
		}
		/// <summary>
		/// Only walking and blowing worms react to stoppers. The box is moved by the planned
		/// displacement, and a hit against any stopper facing the opposite way, meaning the product
		/// of their XScale values is negative, cancels horizontal movement and turns the worm
		/// around.
		/// </summary>
		private Vector2 CheckStopperCollision (List<Worm> stoppers, Vector2 bVel) {
			if (state == WormState.Walking || state == WormState.Blowing || state == WormState.PreparingToBlow || state == WormState.BackFromBlowing) {
				RectangleF selfCollBox = new RectangleF(CollisionBox.X + bVel.X, CollisionBox.Y + bVel.Y, CollisionBox.Width, CollisionBox.Height);
				bool collideFlag = false;
				foreach (Worm stopper in stoppers) {
					if (XScale * stopper.XScale < 0) {
						if (stopper.CollisionBox.IntersectsWith(selfCollBox)) {
							collideFlag = true;
							break;
						}
					}
				}
				if (collideFlag) {
					bVel.X = 0;
					XFlip();
				}
			}
			return bVel;
		}
		/// <summary>
		/// Seconds accumulated towards the next fall-speed increase; reset when Falling begins.
		/// </summary>
		private float lastFallSpeedUpdate;
		#endregion
	}
}
