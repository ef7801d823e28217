/*
 * Waits five seconds with a beep each second, then captures the foreground window twice: first
 * over a black borderless form, then over a white one. Both captures go to AlphaBitmapCalculator,
 * which derives each pixel's alpha from how far the blue channel differs between the shots and
 * divides the black shot's colours by that alpha. The resulting ARGB bitmap is saved through a
 * dialog. Capture errors and save errors each get a message box, and cancelling the dialog ends
 * the program.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace VistaShot {
	static class Program {
		/// <summary>
		/// Sequential layout keeps the four ints in the order GetWindowRect fills them: left, top,
		/// right, bottom.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct RECT {
			public int left;
			public int top;
			public int right;
			public int bottom;

			public int width {
				get { return right - left; }
			}

			public int height {
				get { return bottom - top; }
			}
		}

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

		[STAThread]
		static void Main() {
			// give the user 5 seconds to select which window to screenshot
			for (int i = 0; i < 5; i++) {
				SystemSounds.Beep.Play();
				Thread.Sleep(1000);
			}

			try {
				// Whichever window is in front when the countdown ends is the one captured; a zero
				// handle means there is none.
				IntPtr hwnd = GetForegroundWindow();

				if (hwnd == IntPtr.Zero) {
					throw new Exception("There is no window to take a screenshot of.");
				}

				RECT rect = new RECT();

				if (!GetWindowRect(hwnd, ref rect)) {
					throw new Exception("Could not retrieve the position and size of the window to screenshot.");
				}

				// The margin is applied on both sides, so an 800 by 600 window is captured as 840
				// by 640.
				int margin = 20;

				// so that a halo of different colour can be seen
				rect.left -= margin;
				rect.right += margin;
				rect.top -= margin;
				rect.bottom += margin;

				// Both captures share the widened rectangle's size, which Calculate requires.
				using (Bitmap onBlack = new Bitmap(rect.width, rect.height))
				using (Bitmap onWhite = new Bitmap(rect.width, rect.height)) {
					// Manual start position makes Left and Top take effect, so the borderless form
					// covers exactly the widened rectangle.
					using (Form form = new Form {
						Left = rect.left,
						Top = rect.top,
						ClientSize = new Size(rect.width, rect.height),
						StartPosition = FormStartPosition.Manual,
						FormBorderStyle = FormBorderStyle.None,
						BackColor = Color.Black,
						ShowInTaskbar = false,
					}) {
						// The form is raised first and the target window is then put back above
						// it, leaving the form as a solid backdrop behind and around the window.
						form.Show();
						form.BringToFront();

						// restore focus to the window being screenshot
						SetForegroundWindow(hwnd);

						// The pause and DoEvents let the form paint its colour before the screen
						// is read.
						Thread.Sleep(100);
						Application.DoEvents();

						using (Graphics gfxBlack = Graphics.FromImage(onBlack)) {
							// Copies the widened rectangle of the screen to the bitmap's origin,
							// so the window and its black halo fill the image.
							gfxBlack.CopyFromScreen(rect.left, rect.top, 0, 0, new Size(rect.width, rect.height));
						}

						// Only the backdrop colour changes between shots, so pixels that differ
						// are where the window lets the background through.
						form.BackColor = Color.White;

						Thread.Sleep(100);
						Application.DoEvents();

						using (Graphics gfxWhite = Graphics.FromImage(onWhite)) {
							gfxWhite.CopyFromScreen(rect.left, rect.top, 0, 0, new Size(rect.width, rect.height));
						}

						form.Close();
					}

					// The result and the dialog are disposed on leaving this block, including when
					// a cancelled dialog returns early.
					using (Bitmap dest = AlphaBitmapCalculator.Calculate(onBlack, onWhite))
					using (SaveFileDialog save = new SaveFileDialog { Filter = "PNG (*.png)|*.png" }) {
						if (save.ShowDialog() != DialogResult.OK)
							return;

						try {
							dest.Save(save.FileName);
						} catch (Exception ex) {
							MessageBox.Show("Could not save image: " + ex.Message, Application.ProductName);
						}
					}
				}
			} catch (Exception ex) {
				MessageBox.Show("Error taking screenshot: " + ex.Message, Application.ProductName);
			}
		}
	}

	/// <summary>
	/// Performs the alpha channel calculation on two images with identical size which represent
	/// a partially transparent surface's appearance on differing backgrounds.
	/// NOTE: This appears to be very similar to image unpremultiplication from premultiplied alpha!
	/// </summary>
	static class AlphaBitmapCalculator {
		/// <summary>
		/// Returns one int per pixel in 32bpp layout, blue in the lowest byte, with no padding
		/// between rows.
		/// </summary>
		static int[] GetPixelsFromBitmap(Bitmap bitmap) {
			int width = bitmap.Width;
			int height = bitmap.Height;
			int[] pixels = new int[width * height];

			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);

			// Packed rows allow one bulk copy; otherwise rows are read separately and their
			// padding skipped.
			if (data.Stride == width * 4) {
				// incoming image is continuous
				Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

			} else {
				// create continuous buffer for incoming image
				int inp = 0;
				int res = 0;

				for (int y = 0; y < height; y++) {
					for (int x = 0; x < width; x++) {
						pixels[res++] = Marshal.ReadInt32(data.Scan0, inp++);
					}

					inp += data.Stride / 4 - width;
				}
			}

			bitmap.UnlockBits(data);
			return pixels;
		}

		/// <summary>
		/// Performs the alpha channel calculation on two images with identical size which represent
		/// a partially transparent surface's appearance on differing backgrounds.
		/// </summary>
		public static Bitmap Calculate(Bitmap black, Bitmap white) {
			if (white.Width != black.Width || white.Height != black.Height)
				throw new ArgumentException("Both images must be the same size.");

			int width = black.Width;
			int height = black.Height;

			// Format32bppArgb keeps the computed alpha in the saved image.
			Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);

			int[] bpixels = GetPixelsFromBitmap(black);
			int[] wpixels = GetPixelsFromBitmap(white);

			BitmapData data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

			// Sized in whole strides so the buffer can be copied straight into the locked bits in
			// one call.
			int[] resultPixels = new int[height * data.Stride / 4];
			int srcidx = 0;
			int dstidx = 0;

			for (int x = 0; x < width; x++) {
				for (int y = 0; y < height; y++) {
					uint c0 = (uint)bpixels[srcidx];
					uint c1 = (uint)wpixels[srcidx++];

					// Blue 0 over black and 255 over white differ by 255, giving alpha 0;
					// identical blues give alpha 255, fully opaque.
					uint a = (byte)(255 - ((byte)c1 - (byte)c0));
					byte b = 0, g = 0, r = 0;

					// Zero alpha leaves the pixel transparent black and avoids dividing by zero.
					if (a != 0) {
						// Over black a pixel shows its colour times alpha over 255, so dividing
						// restores it: blue 64 at alpha 128 gives 64 * 255 / 128 = 127.
						b = (byte)((c0 & 0xFF) * 255 / a);
						g = (byte)(((c0 >> 8) & 0xFF) * 255 / a);
						r = (byte)(((c0 >> 16) & 0xFF) * 255 / a);
					}

					// Packs the channels as 0xAARRGGBB, the int layout Format32bppArgb uses.
					resultPixels[dstidx++] = (int)(b + (g << 8) + (r << 16) + (a << 24));
				}

				dstidx += data.Stride / 4 - width;
			}

			Marshal.Copy(resultPixels, 0, data.Scan0, resultPixels.Length);

			result.UnlockBits(data);

			return result;
		}

	}
}
