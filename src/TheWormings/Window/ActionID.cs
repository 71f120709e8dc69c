namespace TheWormings
{
    /// <summary>
    /// The actions that can be given to a worm, in the order of the action panel's slots.
    /// Null is "nothing selected".
    /// </summary>
    public enum ActionID
    {
        /// <summary>
        /// Values double as slot indexes in the action panel's arrays. Null lies past the real
        /// actions.
        /// </summary>
        Drill = 0,
        Bridge,
        Blow,
        Stop,
        Explode,
        Parachute,
        Null
    }
}
