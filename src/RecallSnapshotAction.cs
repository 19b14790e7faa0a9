/*
 * Drives one key that restores a cloud snapshot. Settings from the host set the snapshot id, a
 * clear-all flag and the colours, and each setter pushes a new title or image only when its value
 * changes. A key press posts restore-snapshot through the plugin's REST helper and shows an OK or
 * alert mark, depending on which callback fires. Titles come from the plugin's cached
 * snapshot-name list.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace sdPlugin
{
	class RecallSnapshotAction : IAction
	{
		public static string UUID => "tv.meldefen.cloud.sdplugin.recall-snapshot";

		private string snapshotId = "";
		/// <summary>
		/// Changing the id fetches its name and sets it as the key title; Plugin must already be
		/// assigned, which CreateAction does before the first settings arrive.
		/// </summary>
		private string SnapshotId { get => snapshotId;
			set { 
				bool changed = snapshotId != value;
				snapshotId = value;
				if(changed) UpdateTitle();
			} 
		}

		private bool overrideColor = false;
		/// <summary>
		/// The three image setters each call UpdateImage on change, so one settings update can send
		/// up to three setImage messages.
		/// </summary>
		private bool OverrideColor
		{
			get => overrideColor;
			set
			{
				bool changed = overrideColor != value;
				overrideColor = value;
				if (changed) UpdateImage();
			}
		}
		private string foregroundColor = null;
		private string ForegroundColor
		{
			get => foregroundColor;
			set
			{
				bool changed = foregroundColor != value;
				foregroundColor = value;
				if(changed) UpdateImage();
			}
		}

		private string backgroundColor = null;
		private string BackgroundColor
		{
			get => backgroundColor;
			set
			{
				bool changed = backgroundColor != value;
				backgroundColor = value;
				if (changed) UpdateImage();
			}
		}

		private bool clearAll = false;

		public StreamDeckPlugin Plugin { get; set; }
		public JValue Context { get; set; }

		public void OnDidReceiveSettings(JObject data)
		{
			SnapshotId = data.Value<string>("snapshotId") ?? "";
			OverrideColor = data.Value<bool>("overrideColor");
			// The first settings always move the colours off null, because the defaults here are
			// non-null, so an image update is sent even when OverrideColor is false.
			ForegroundColor = data.Value<string>("foregroundColor") ?? "#FF0000";
			BackgroundColor = data.Value<string>("backgroundColor") ?? "#000000";
			clearAll = data.Value<bool>("clearAll");
		}

		public void OnKeyDown(JObject data)
		{
			// Rest runs synchronously, so feedback is sent before this returns; without an API
			// token the error callback fires and the key shows an alert.
			Plugin.Rest("restore-snapshot", "POST", new { snapshot_id = snapshotId, clear_all = clearAll },
				(reply) => SendFeedback(true),
				(error) => SendFeedback(false)
			);
		}

		public void OnKeyUp(JObject data)
		{
		}

		public void OnTitleParametersDidChange(JObject data)
		{
		}

		public void OnTitleAvailable()
		{
			UpdateTitle();
		}

		private void UpdateTitle()
		{
			Plugin.GetSnapshotName(SnapshotId, UUID, Context, (name) =>
				Plugin.SendWSMessage(new JObject
				{
					{ "event", "setTitle" },
					{ "context", Context },
					{ "payload", new JObject
						{
							{ "title", name }
						}
					}
				})
			);
		}

		private unsafe void UpdateImage()
		{
			var data = new JObject();

            if (OverrideColor)
            {
				// Recolours the bundled icon: each pixel's alpha blends the foreground over the
				// background, and the result is made opaque. With foreground #FF0000, background
				// #000000 and alpha 128, red becomes (255*128 + 0*127)/255 = 128.
				using (Bitmap img = (Bitmap)Image.FromFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/meldefenIcon@2x.png")){
					using (Bitmap overlay = new Bitmap(img.Width, img.Height))
					{

						var fgColor = ColorTranslator.FromHtml(ForegroundColor);
						int fgR = fgColor.R, fgG = fgColor.G, fgB = fgColor.B;
						var bgColor = ColorTranslator.FromHtml(BackgroundColor);
						int bgR = bgColor.R, bgG = bgColor.G, bgB = bgColor.B;
						Rectangle rect = new Rectangle(Point.Empty, overlay.Size);
						var bgData = img.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
						var fgData = overlay.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
						for (int y = 0; y < bgData.Height; y++)
						{
							for (int x = 0; x < bgData.Width; x++)
							{
								int offset = y * fgData.Stride + x * 4;
								int a = *((byte*)bgData.Scan0 + offset + 3);
								int ia = 0xFF - a;
								*((byte*)fgData.Scan0 + offset + 0) = (byte)((fgB * a + bgB * ia) / 0xFF);
								*((byte*)fgData.Scan0 + offset + 1) = (byte)((fgG * a + bgG * ia) / 0xFF);
								*((byte*)fgData.Scan0 + offset + 2) = (byte)((fgR * a + bgR * ia) / 0xFF);
								*((byte*)fgData.Scan0 + offset + 3) = 0xFF;
							}
						}
						overlay.UnlockBits(fgData);
						img.UnlockBits(bgData);

						using(var stream = new MemoryStream())
						{
							overlay.Save(stream, ImageFormat.Png);
							data.Add("image", "data:image/png;base64," + Convert.ToBase64String(stream.ToArray()));
						}
					}
				}
			}

			// When OverrideColor is false the payload carries no image key.
			Plugin.SendWSMessage(new JObject
			{
				{ "event", "setImage" },
				{ "context", Context },
				{ "payload", data }
			});
		}

		private void SendFeedback(bool positive)
		{
			Plugin.SendWSMessage(new JObject
			{
				{ "event", positive ? "showOk" : "showAlert" },
				{ "context", Context }
			});
		}
    }
}
