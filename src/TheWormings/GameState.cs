using System;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;

namespace TheWormings
{
	/// <summary>
	/// Defines a game state of the Worm game. When a point in the game execution needs to go through
	/// a new kind of game processing, a new game state needs to be created.
	/// </summary>
	public abstract class GameState
	{
		#region Device-independent quantities.

		/// <summary>
		/// Creates new objects for the State object which aren't dependent on Direct3D9 device status
		/// (like controls or widgets).
		/// </summary>
		/// <param name="graphicsDevice">The HAL device.</param>
		public abstract void OnCreateDevice(Microsoft.DirectX.Direct3D.Device graphicsDevice);


		/// <summary>
		/// Destroys new objects for the State object which aren't dependent on Direct3D9 device status
		/// (like controls or widgets).
		/// </summary>
		public abstract void OnDestroyDevice();

		#endregion

		#region Device-dependent quantities.
		/// <summary>
		/// This method sets up new objects in the game, and initialize some scene states. It's
		/// called after creating a new GameState.
		/// </summary>
		public abstract void OnResetDevice(Microsoft.DirectX.Direct3D.Device graphicsDevice);


		/// <summary>
		/// This method releases new objects in the game (like textures). It's
		/// called before destroying a GameState.
		/// </summary>
		public abstract void OnLostDevice();

		#endregion

		#region Game processing and rendering methods.

		/// <summary>
		/// During the in-game cycle, tells the current state what to do to update its status and
		/// eventually in this phase ask for setting the next game state.
		/// </summary>
		/// <param name="elapsedTime">The time passed since the last frame.</param>
		/// <returns>A StackUpdate object controlling the game cycle.</returns>
		public abstract StackUpdate OnGameProcessing(float elapsedTime);

		/// <summary>
		/// Renders the current state.
		/// </summary>
		/// <param name="elapsedTime">The time passed since the last frame.</param>
		public abstract void OnRenderFrame(Microsoft.DirectX.Direct3D.Device graphicsDevice, float elapsedTime);


		/// <summary>
		/// Initializes some game parameters like resource files and settings.
		/// </summary>
		public abstract void Initialize();

		#endregion

		#region Mouse events handling methods.

		/// <summary>
		/// Every input and audio hook from here on has an empty default, so a state overrides only
		/// the events it reacts to.
		/// </summary>
		public virtual void OnMouseClick(System.Windows.Forms.MouseEventArgs e)
		{}


		public virtual void OnMouseDoubleClick(System.Windows.Forms.MouseEventArgs e)
		{}


		public virtual void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{}


		public virtual void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
		{}


		public virtual void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
		{}


		public virtual void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
		{}

		#endregion

		#region Key events handling methods.

		public virtual void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
		{}


		public virtual void OnKeyUp(System.Windows.Forms.KeyEventArgs e)
		{}


		public virtual void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
		{}

		#endregion

		#region Widget events handling methods.
		/// <summary>
		/// widgetID is whatever id the state gave the widget; the type of data depends on that
		/// widget.
		/// </summary>
		public virtual void OnWidget(int widgetID, Object data)
		{}
		#endregion

		#region Audio events handling methods.
		/// <summary>
		/// The default ignores the sound device and volumes, so a state without audio needs no
		/// override.
		/// </summary>
		public virtual void InitializeSound(Microsoft.DirectX.DirectSound.Device soundDevice, int musicVolume, int effectsVolume)
		{}


		/// <summary>
		/// Default does nothing; a state that loaded sound in InitializeSound releases it here.
		/// </summary>
		public virtual void FreeAudioRes()
		{}


		public virtual void OnSetMusicVolume(int newVolume)
		{}


		public virtual void OnSetEffectsVolume(int newVolume)
		{}


		/// <summary>
		/// Default does nothing, so a state that plays no music can ignore stop requests.
		/// </summary>
		public virtual void OnStopMusic()
		{}
		#endregion

	} // GameState
}
