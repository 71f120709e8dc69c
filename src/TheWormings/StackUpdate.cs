namespace TheWormings
{
	/// <summary>
	/// What a game state asks of the states stack after its processing: whether the current state
	/// is popped and which new state, if any, is pushed.
	/// </summary>
	public struct StackUpdate
	{
		public bool PopCurrentState;
		public GameState NewState;
	}
}
