namespace TheWormings
{
	/// <summary>
	/// The graphic style of a level (LevelStyle key of a level ini: Classic, Sci-Fi or Inferno).
	/// </summary>
	public enum LevelStyle
	{
		/// <summary>
		/// Sci_Fi is shown as "Sci-Fi" by LevelDescriptionBox.
		/// </summary>
		Classic,
		Sci_Fi,
		Inferno
	}
}
