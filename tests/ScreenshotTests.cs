/*
 * Runs VistaShot.exe under mono against a real X window from start to end. xmessage opens a target
 * window and xdotool focuses it. VistaShot is then started, and xdotool types a temporary PNG path
 * into its Save As dialog and presses Return. The saved image is then checked for its size, a
 * transparent corner and the window colour.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace VistaShot.Tests {
	public class ScreenshotTests {
		static Process Start(string file, string arguments) {
			ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
			info.EnvironmentVariables["MONO_XSYNC"] = "1";
			return Process.Start(info);
		}

		/// <summary>
		/// Waits up to 60 seconds, kills a process that is still running, and fails with its
		/// command line; the process is disposed either way.
		/// </summary>
		static void Run(Process process) {
			using (process) {
				bool exited = process.WaitForExit(60000);
				if (!exited)
					process.Kill();
				Assert.True(exited, process.StartInfo.FileName + " " + process.StartInfo.Arguments);
			}
		}

		[Fact]
		public void TheFocusedWindowIsSavedWithItsTransparentHalo() {
			string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VistaShot.exe");
			// a 200x100 window with a 1-pixel border at (100, 100)
			using (Process target = Start("xmessage", "-title VistaShotTarget -geometry 200x100+100+100 -bg #3060c0 target")) {
				try {
					Run(Start("xdotool", "search --sync --onlyvisible --name VistaShotTarget windowfocus --sync"));
					Process vistaShot = Start("mono", "\"" + exe + "\"");
					// --sync blocks until the Save As dialog exists, so typing cannot begin before
					// VistaShot shows it.
					Run(Start("xdotool", "search --sync --onlyvisible --name \"Save As\" windowfocus --sync type --delay 20 \"" + png + "\""));
					Run(Start("xdotool", "key Return"));
					Run(vistaShot);
				} finally {
					// The target window is killed even when a step above fails.
					target.Kill();
				}
			}
			using (Bitmap shot = new Bitmap(png)) {
				// The 202x102 bordered window plus 20 pixels on each side gives 242x142.
				Assert.Equal(new Size(242, 142), shot.Size);
				Assert.Equal(0, shot.GetPixel(10, 10).A);
				Assert.Equal(Color.FromArgb(0x30, 0x60, 0xc0), shot.GetPixel(218, 118));
			}
		}
	}
}
