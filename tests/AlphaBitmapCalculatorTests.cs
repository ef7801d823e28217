/*
 * Checks that AlphaBitmapCalculator.Calculate turns a pixel shot over black and the same pixel
 * shot over white into one pixel with the expected alpha and colour. It also checks that Calculate
 * refuses bitmaps of different sizes.
 */
using System;
using System.Drawing;
using Xunit;

namespace VistaShot.Tests {
	public class AlphaBitmapCalculatorTests {
		/// <summary>
		/// Only pixel (0,0) is set, so with width 2 the second pixel keeps its default value.
		/// </summary>
		static Bitmap Grey(int value, int width = 1) {
			Bitmap bitmap = new Bitmap(width, 1);
			bitmap.SetPixel(0, 0, Color.FromArgb(value, value, value));
			return bitmap;
		}

		[Theory]
		[InlineData(64, 192, 127, 128)]
		[InlineData(0, 255, 0, 0)]
		public void AlphaAndColourComeFromTheTwoShots(int onBlack, int onWhite, int alpha, int colour) {
			using (Bitmap black = Grey(onBlack))
			using (Bitmap white = Grey(onWhite))
			using (Bitmap result = AlphaBitmapCalculator.Calculate(black, white)) {
				Assert.Equal(Color.FromArgb(alpha, colour, colour, colour), result.GetPixel(0, 0));
			}
		}

		[Fact]
		public void BitmapsOfDifferentSizesAreRefused() {
			// The black bitmap is 2x1 and the white one 1x1, so size is the only difference.
			using (Bitmap black = Grey(0, 2))
			using (Bitmap white = Grey(255)) {
				Assert.Throws<ArgumentException>(() => AlphaBitmapCalculator.Calculate(black, white));
			}
		}
	}
}
