/*
 * Renders a width-by-height grid of LED cells into a bitmap. Cells are registered with addLED.
 * fetchValues then caches each cell's color from its evaluator or white attribute. refreshValues
 * scales those cached bytes by a global intensity, writes them as BGRA into the bitmap buffer
 * under a caller-supplied lock, and commits the bitmap. clearLEDs empties the grid, and empty
 * cells draw with alpha 0.
 */
using LE.Model.Color;
using LE.Model.Fixtures;
using System.Windows.Media.Imaging;

namespace LE2.View.Grid.Monitor
{
	public class LEDWall
	{
		private class Pixel
		{
			public LE2.Model.Fixtures.ColorOutputEvaluator outputEvaluator;
			public LE.Model.Fixtures.Attribute whiteAttribute;
			public byte red;
			public byte green;
			public byte blue;


			/// <summary>
			/// The white attribute's Value is read as a percentage, so Value 50 gives a multiplier
			/// of 0.5 and a red of 200 becomes 100. With no attribute the multiplier is 1.0 and the
			/// evaluator color is kept unchanged.
			/// </summary>
			public void fetchValues()
			{
				double intensityMult = whiteAttribute?.Value / 100.0 ?? 1.0;

				if (outputEvaluator != null)
				{
					RGB color = outputEvaluator.Color;
					red = color.Red;
					green = color.Green;
					blue = color.Blue;
					if (intensityMult != 1.0)
					{
						red = (byte)(red * intensityMult + 0.5);
						green = (byte)(green * intensityMult + 0.5);
						blue = (byte)(blue * intensityMult + 0.5);
					}
				}
				else if (whiteAttribute != null)
				{
					// Without an evaluator the cell is gray from the white level alone: Value 40
					// gives 0.4 * 255 + 0.5 = 102.5, which the cast truncates to 102. If both are
					// null, the bytes keep their previous values.
					red = green = blue = (byte)(intensityMult * 255 + 0.5);
				}
			}
		}

		private int m_width;
		private int m_height;

		private Pixel[,] m_pixels;

		private MyWriteableBitmap m_bitmap;

		public LEDWall(int width, int height)
		{
			m_width = width;
			m_height = height;
			m_bitmap = new MyWriteableBitmap(width, height);

			m_pixels = new Pixel[width, height];
		}

		public BitmapSource Bitmap { get { return m_bitmap.Bitmap; } }

		public int Width { get { return m_width; } }
		public int Height { get { return m_height; } }

		public void clearLEDs()
		{
			for( int y = 0; y < m_height; y++ )
			{
				for( int x = 0; x < m_width; x++ )
				{
					m_pixels[x, y] = null;
				}
			}
		}


		public void addLED( LE2.Model.Fixtures.ColorOutputEvaluator evaluator, LE.Model.Fixtures.Attribute whiteAttribute, int x, int y )
		{
			Pixel pixel = new Pixel();
			pixel.outputEvaluator = evaluator;
			pixel.whiteAttribute = whiteAttribute;

			// Registering a second LED at the same x, y replaces the first.
			m_pixels[x, y] = pixel;
		}

		public void fetchValues()
		{
			int width = m_width;
			int height = m_height;

			for( int j = 0; j < height; j++ )
			{
				for( int i = 0; i < width; i++ )
				{
					Pixel pixel = m_pixels[i, j];
					if( pixel != null )
					{
						pixel.fetchValues();
					}
				}
			}
		}


		public void refreshValues( double intensityMult, object pixelsLock )
		{
			byte[] buffer = m_bitmap.Data;
			int stride = m_bitmap.Stride;

			int width = m_width;
			int height = m_height;

			int offset = 0;

			lock( pixelsLock )
			{
				for (int j = 0; j < height; j++)
				{
					// Rows are written bottom-up: with height 3, row j = 0 starts at 2 * stride,
					// the buffer's last row.
					offset = stride * height - (stride * (j + 1));
					for (int i = 0; i < width; i++)
					{
						Pixel pixel = m_pixels[i, j];
						if (pixel != null)
						{
							// Bytes go in blue, green, red, alpha order, each cached channel
							// scaled by intensityMult and rounded with +0.5.
							buffer[offset] = RGB.clamp(pixel.blue * intensityMult + 0.5);
							buffer[offset+1] = RGB.clamp(pixel.green * intensityMult + 0.5);
							buffer[offset+2] = RGB.clamp(pixel.red * intensityMult + 0.5);
							buffer[offset+3] = 255;
						}
						else
						{
							// Empty cells only get alpha 0, so their color bytes are left as they
							// were.
							buffer[offset + 3] = 0;
						}

						offset += 4;
					}
				}
			}

			
			// commit runs outside the lock, once the whole buffer has been written.
			m_bitmap.commit();
		}
	}
}
