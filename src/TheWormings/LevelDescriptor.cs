/*
 * Holds one level's settings in plain settable properties with no checks, so any value, including
 * null paths or negative counts, is stored exactly as given.
 */
using System.Drawing;

namespace TheWormings
{
	/// <summary>
	/// Describes a level: its name, files, sizes, worms and style.
	/// </summary>
	public class LevelDescriptor
	{
		private string name;
		private string screenshotPath;
		private string iniPath;
		private System.Drawing.Size levelSize;
		private System.Drawing.Size minimapSize;
		private int totalWorms;
		private int wormsToBeSaved;
		private LevelStyle levelStyle;

		public string Name
		{
			get{ return name;}
			set{ name = value;}
		}
		public string ScreenshotPath
		{
			get{ return screenshotPath;}
			set{ screenshotPath = value;}
		}
		public string IniPath
		{
			get{ return iniPath;}
			set{ iniPath = value;}
		}
		public System.Drawing.Size LevelSize
		{
			get{ return levelSize;}
			set{ levelSize = value;}
		}
		public System.Drawing.Size MinimapSize
		{
			get{ return minimapSize;}
			set{ minimapSize = value;}
		}
		public int TotalWorms
		{
			get{ return totalWorms;}
			set{ totalWorms = value;}
		}
		/// <summary>
		/// Reads and writes wormsToBeSaved; nothing ties it to TotalWorms, so a value above the
		/// total is accepted.
		/// </summary>
		public int WormToBeSaved
		{
			get{ return wormsToBeSaved;}
			set{ wormsToBeSaved = value;}
		}
		public LevelStyle Style
		{
			get{ return levelStyle;}
			set{ levelStyle = value;}
		}
		/// <summary>
		/// Leaves every field at its default (null strings, zero sizes and counts) until the
		/// properties are set.
		/// </summary>
		public LevelDescriptor()
		{
		}
	}
}
