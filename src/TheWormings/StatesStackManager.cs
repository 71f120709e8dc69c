#region Using Directives

using System.Collections.Generic;
using System.Collections;
using Microsoft.DirectX.Direct3D;

#endregion

namespace TheWormings
{
    /// <summary>
    /// This is a stack that represents the GameStates.
    /// It delegates the abstract methods to every gamestate.
    /// </summary>
    public class StatesStackManager
    {
        Stack<GameState> stack;

        public StatesStackManager()
        {
            stack = new Stack<GameState>();
        }

        public StatesStackManager(int initialSize)
        {
            // This only sets the starting capacity. The stack still grows past it, and a negative
            // value throws.
            stack = new Stack<GameState>(initialSize);
        }

        /// <summary>
        /// Pushes the specified game state.
        /// </summary>
        /// <param name="g">The game state.</param>
        public void Push(GameState g)
        {
            stack.Push(g);
        }

        /// <summary>
        /// Peeks this instance.
        /// If the stack is empty, it returns null.
        /// </summary>
        public GameState Peek()
        {
            // An empty stack returns null here instead of throwing, so callers must check for
            // null.
            if (stack.Count > 0)
            {
                return stack.Peek();
            }
            return null;
        }

        /// <summary>
        /// Pops the last game state.
        /// If stack is empty, it returns null.
        /// </summary>
        public GameState Pop()
        {
            if (stack.Count > 0)
            {
                // The top state frees its device and audio resources while it is still on the
                // stack. The caller gets back a state that has already released them. Lost runs
                // before destroy, the same order ClearStack uses.
                GameState temp = stack.Peek();
                temp.OnLostDevice();
                temp.OnDestroyDevice();
                temp.FreeAudioRes();
                return stack.Pop();
            }
            return null;
        }

        // Delegators to GameState object abstract methods

        public void OnCreateDevice(Device graphicsDevice)
        {
            // From the top to the bottom of the stack, call the method
            foreach (GameState g in stack)
            {
                // A state must not push or pop during these callbacks. Changing a Stack while
                // foreach walks it throws InvalidOperationException.
                g.OnCreateDevice(graphicsDevice);
            }
        }

        public void OnResetDevice(Device graphicsDevice)
        {
            // From the top to the bottom of the stack, call the method
            foreach (GameState g in stack)
            {
                g.OnResetDevice(graphicsDevice);
            }
        }

        public void OnLostDevice()
        {
            // From the top to the bottom of the stack, call the method
            foreach (GameState g in stack)
            {
                g.OnLostDevice();
            }
        }

        public void OnDestroyDevice()
        {
            // From the top to the bottom of the stack, call the method
            foreach (GameState g in stack)
            {
                g.OnDestroyDevice();
            }
        }



        public void ClearStack()
        {
            // Every state, from top to bottom, releases its resources first, because Clear only
            // drops the references.
            foreach (GameState g in stack)
            {
                g.OnLostDevice();
                g.OnDestroyDevice();
                g.FreeAudioRes();
            }
            stack.Clear();
        }

        /// <param name="newVolume"></param>
        internal void OnSetMusicVolume(int newVolume)
        {
            // From the top to the bottom of the stack, call the method
            foreach (GameState g in stack)
            {
                g.OnSetMusicVolume(newVolume);
            }
        }

        internal void OnSetEffectsVolume(int newVolume)
        {
            // From the top to the bottom of the stack, call the method
            foreach (GameState g in stack)
            {
                g.OnSetEffectsVolume(newVolume);
            }
        }

        internal void OnStopMusic()
        {
            // From the top to the bottom of the stack, call the method
            foreach (GameState g in stack)
            {
                g.OnStopMusic();
            }
        }
    }
}
