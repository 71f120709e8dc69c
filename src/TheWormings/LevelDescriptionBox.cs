/*
 * A widget that shows the selected level's screenshot, centred at its top, and five lines of
 * description text below it, drawn with its own BitmapFont. Initialize, called from the
 * constructor, reads the label size and font files from the WidgetsConfig settings. The text is
 * built only by UpdateDescription or OnResetDevice. The screenshot is a device texture: it is
 * loaded in OnCreateDevice, reloaded by UpdateDescription while a device is held, and released in
 * OnDestroyDevice.
 */
using System.Drawing;
using Microsoft.DirectX.Direct3D;
using Nini.Config;

namespace TheWormings
{
	/// <summary>
	/// The description and legend for the selected level: its screenshot, then its title, style,
	/// map size, worms and worms to be saved.
	/// </summary>
	public class LevelDescriptionBox : Widget
	{
		private LevelDescriptor level;
		/// <summary>
		/// Kept so UpdateDescription can load a new screenshot outside the device callbacks.
		/// </summary>
		private Device device;
		private Texture screenshot;

		public LevelDescriptionBox(Point pos, int width, int height, LevelDescriptor level)
		{
			position = pos;
			this.width = width;
			this.height = height;
			this.level = level;
			GenBoundingBox();
			Initialize();
		}

		public override void Initialize()
		{
			IConfigSource config = Wormings.Settings;
			config.ExpandKeyValues();

			labelHAlignment = BitmapFont.Align.Left;
			labelColor = ColorValue.FromColor(Color.LightCoral);
			currentLabelSize = config.Configs["WidgetsConfig"].GetFloat("LevelDescriptionBoxLabelSize");
			font = new BitmapFont(config.Configs["WidgetsConfig"].Get("LevelDescriptionBoxLabelFontFile"),
				config.Configs["WidgetsConfig"].Get("LevelDescriptionBoxLabelFontTexture"));
		}

		/// <summary>
		/// Shows another level: rebuilds the text and loads its screenshot
		/// </summary>
		public void UpdateDescription(LevelDescriptor newLevel)
		{
			level = newLevel;
			BuildText();
			// Without a device, only the text changes; the new screenshot is loaded by the next
			// OnCreateDevice.
			if(device != null) LoadScreenshot();
		}

		private void LoadScreenshot()
		{
			// The previous texture is released before being replaced.
			if(screenshot != null) screenshot.Dispose();
			screenshot = TextureLoader.FromFile(device, level.ScreenshotPath);
		}

		private void BuildText()
		{
			font.ClearStrings();

			string[] lines = {
				level.Name,
				"Style: " + (level.Style == LevelStyle.Sci_Fi ? "Sci-Fi" : level.Style.ToString()),
				"Map size: " + level.LevelSize.Width + "x" + level.LevelSize.Height,
				"Worms: " + level.TotalWorms,
				"Worms to be saved: " + level.WormToBeSaved };

			// The text starts below the screenshot's height, with a gap of one label size.
			float lineY = position.Y + level.MinimapSize.Height + currentLabelSize;
			foreach(string line in lines)
			{
				font.AddString(line, new RectangleF(position.X, lineY, width, currentLabelSize * 1.5f),
					labelHAlignment, currentLabelSize, labelColor, true);
				lineY += currentLabelSize * 1.5f;
			}
		}

		public override void OnCreateDevice(Device graphicsDevice)
		{
			base.OnCreateDevice(graphicsDevice);
			device = graphicsDevice;
			LoadScreenshot();
		}

		public override void OnDestroyDevice()
		{
			base.OnDestroyDevice();
			if(screenshot != null) screenshot.Dispose();
			screenshot = null;
			device = null;
		}

		public override void OnResetDevice(Device graphicsDevice)
		{
			base.OnResetDevice(graphicsDevice);
			BuildText();
		}

		public override void Draw(Device graphicsDevice, Sprite batchSprite)
		{
			batchSprite.Begin(SpriteFlags.AlphaBlend);
			batchSprite.Draw2D(screenshot, Rectangle.Empty,
				new SizeF(level.MinimapSize.Width, level.MinimapSize.Height),
				new PointF(position.X + (width - level.MinimapSize.Width) / 2, position.Y), Color.White);
			batchSprite.End();

			// Drawn after the sprite batch ends, so the text is rendered after the screenshot.
			font.Render(graphicsDevice);
		}
	}
}
