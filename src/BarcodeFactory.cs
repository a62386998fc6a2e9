/*
 * Turns barcode data into printable images and packed 1-bit pixel buffers using Spire.Barcode.
 * GenerateBarcode upper-cases the type name, compares it against strings from StringTable and
 * hands the data to the matching builder. Each builder configures a BarCodeGenerator and, on
 * success, passes the image to BuildBitmapData with a type-specific number of top rows to drop; a
 * generation error is logged and gives null. ApplyBarcodeScale is independent of generation and
 * enlarges a given size by per-type percentages from LayoutSettings. The static libraryLoaded flag
 * makes the assembly load run once, before the first barcode is built.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using NordeTo;
using static NordeTo.Unit;
using static NordeTo.Unit.DataCommand;
using Spire.Barcode;

public static class BarcodeFactory
{
	/// <summary>
	/// Maps a barcode type name to one of the five builders and sets the printable image in DisplayImage.
	/// Unknown type names match no branch, and a barcode that is not made gives null.
	/// </summary>
	public static BarcodeResult GenerateBarcode(string barcodeType, string data, int width, int height)
	{
		// The flag is set only after Assembly.Load returns, so a load that throws is attempted
		// again on the next call.
		if (!libraryLoaded)
		{
			Assembly.Load(StringTable.ajl(1640636978));
			libraryLoaded = true;
		}
		// Upper-casing makes the match case-insensitive; a null barcodeType throws here.
		barcodeType = barcodeType.ToUpper();
		BarcodeResult result = null;
		if (!(barcodeType == StringTable.ajl(1640654994)))
		{
			if (!(barcodeType == StringTable.ajl(1640654675)))
			{
				if (!(barcodeType == StringTable.ajl(1640654686)))
				{
					if (!(barcodeType == StringTable.ajl(1640655013)))
					{
						if (barcodeType == StringTable.ajl(1640655006))
						{
							result = CreateQrCodeBarcode(data, width, height);
						}
					}
					else
					{
						result = CreatePdf417Barcode(data, width, height);
					}
				}
				else
				{
					result = CreateCode128Barcode(data, width, height);
				}
			}
			else
			{
				result = CreateCode39Barcode(data, width, height);
			}
		}
		else
		{
			// Only the EAN-13 branch doubles the requested height, so height 40 gives an 80-row
			// bit buffer.
			result = CreateEan13Barcode(data, width, height * 2);
		}
		if (result == null)
		{
			return null;
		}
		Bitmap image = new Bitmap(result.CroppedImage, result.CroppedImage.Width, result.CroppedImage.Height);
		// The same table strings pick the display size: QR shows the cropped image at twice its
		// width and height and disposes the unused same-size copy, while every other type keeps
		// the copy.
		if (barcodeType == StringTable.ajl(1640654994))
		{
			result.DisplayImage = image;
		}
		else if (barcodeType == StringTable.ajl(1640655006))
		{
			result.DisplayImage = new Bitmap(result.CroppedImage, result.CroppedImage.Width * 2, result.CroppedImage.Height * 2);
			image.Dispose();
		}
		else
		{
			result.DisplayImage = image;
		}
		return result;
	}

	public static BarcodeResult CreateEan13Barcode(string data, int width, int height)
	{
		BarcodeSettings settings = new BarcodeSettings();
		settings.Data = data;
		settings.Type = BarCodeType.EAN13;
		settings.LeftMargin = 3f;
		settings.RightMargin = 1f;
		settings.BarHeight = 18f;
		// Keeps the generator's default font family and changes only the size.
		settings.TextFont = new Font(settings.TextFont.FontFamily, 14f);
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(settings);
		Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637126) + ex.Message);
			return null;
		}
		// EAN-13 drops the top 44 rows of the generated image, while Code 39 and Code 128 drop 14.
		return BuildBitmapData(barcodeImage, width, height, 44);
	}

	public static BarcodeResult CreateCode39Barcode(string data, int width, int height)
	{
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(new BarcodeSettings
		{
			Data = data,
			Type = BarCodeType.Code39,
			ShowText = false
		});
		Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637126) + ex.Message);
			return null;
		}
		return BuildBitmapData(barcodeImage, width, height, 14);
	}

	public static BarcodeResult CreateCode128Barcode(string data, int width, int height)
	{
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(new BarcodeSettings
		{
			Data = data,
			Type = BarCodeType.Code128,
			ShowText = false
		});
		Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637126) + ex.Message);
			return null;
		}
		return BuildBitmapData(barcodeImage, width, height, 14);
	}

	public static BarcodeResult CreatePdf417Barcode(string data, int width, int height)
	{
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(new BarcodeSettings
		{
			Data = data,
			Type = BarCodeType.Pdf417,
			ColumnCount = 3,
			ShowText = false,
			LeftMargin = 1f,
			RightMargin = 1f
		});
		Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637179) + ex.Message);
			return null;
		}
		int cropTop = 14;
		// The height argument is ignored and recomputed from the image's aspect ratio at the
		// requested width, minus the cropped rows and 40 more; for example, width 300 and a
		// 150x100 image give 300/150*100 - 14 - 40 = 146.
		height = (int)((float)width / barcodeImage.Width * barcodeImage.Height - cropTop - 40f);
		return BuildBitmapData(barcodeImage, width, height, cropTop);
	}

	public static BarcodeResult CreateQrCodeBarcode(string data, int width, int height)
	{
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(new BarcodeSettings
		{
			Data = data,
			Type = BarCodeType.QRCode,
			ShowText = false,
			LeftMargin = 1f,
			RightMargin = 1f
		});
		Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637102) + ex.Message);
			return null;
		}
		// Dropping the extra top rows leaves a square; a 120-wide, 150-tall image loses 30 rows.
		int cropTop = barcodeImage.Height - barcodeImage.Width;
		return BuildBitmapData(barcodeImage, width, height, cropTop);
	}

	/// <summary>
	/// Drops the top cropTop rows, scales to width x height and packs the pixels into a 1-bit
	/// buffer in Bits. A bit of 1 means a dark pixel.
	/// </summary>
	public static BarcodeResult BuildBitmapData(Image source, int width, int height, int cropTop)
	{
		Bitmap bitmap = new Bitmap(source.Width, source.Height - cropTop);
		using (Graphics graphics = Graphics.FromImage(bitmap))
		{
			// Drawing at -cropTop shifts the source up, so its top rows fall outside the shorter
			// target bitmap.
			graphics.DrawImage(source, 0, -cropTop, source.Width, source.Height);
		}
		IntPtr hbitmap = bitmap.GetHbitmap();
		Image cropped = Image.FromHbitmap(hbitmap);
		// FromHbitmap copies the GDI bitmap, so the handle from GetHbitmap can be freed right
		// away.
		DeleteObject(hbitmap);
		bitmap.Dispose();
		BarcodeResult result = new BarcodeResult();
		Bitmap scaled = new Bitmap(cropped, width, height);
		result.Width = width;
		result.Height = height;
		// The byte count rounds up; for a 10x5 image, 50 pixels give 6 bytes covering 48, so it
		// becomes 7.
		int byteCount = result.Width * result.Height / 8;
		if (byteCount * 8 < result.Width * result.Height)
		{
			byteCount++;
		}
		result.CroppedImage = cropped;
		result.ScaledImage = scaled;
		result.Bits = new byte[byteCount];
		int byteIndex = 0;
		int bitIndex = 0;
		// Pixels are packed row by row with no padding at row ends, least significant bit first,
		// so pixel n sits in byte n/8, bit n%8.
		for (int y = 0; y < result.Height; y++)
		{
			for (int x = 0; x < result.Width; x++)
			{
				Color pixel = scaled.GetPixel(x, y);
				// A pixel counts as dark when its RGB sum is below 386, about half of the maximum
				// 765.
				if (pixel.R + pixel.G + pixel.B < 386)
				{
					int bit = 1 << bitIndex;
					// Each bit is set at most once, so adding it acts as a bitwise OR.
					result.Bits[byteIndex] = (byte)(result.Bits[byteIndex] + bit);
				}
				bitIndex++;
				if (bitIndex > 7)
				{
					bitIndex = 0;
					byteIndex++;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Grows width and height by the percentages configured for the command's barcode type; an
	/// unknown type keeps both percentages at 0 and leaves the size unchanged.
	/// </summary>
	public static void ApplyBarcodeScale(LayoutSettings settings, PrintBarcode command, ref float width, ref float height, float maxWidth)
	{
		string text = command.BarcodeType.ToUpper();
		float widthPercent = 0f;
		float heightPercent = 0f;
		if (!(text == StringTable.ajl(1640654994)))
		{
			if (!(text == StringTable.ajl(1640654675)))
			{
				if (!(text == StringTable.ajl(1640654686)))
				{
					if (!(text == StringTable.ajl(1640655013)))
					{
						if (text == StringTable.ajl(1640655006))
						{
							widthPercent = settings.QrCodeWidthPercent;
							heightPercent = settings.QrCodeHeightPercent;
						}
					}
					else
					{
						widthPercent = settings.Pdf417WidthPercent;
						// PDF417 height is scaled by its setting minus 50 points, so a setting of
						// 80 grows height by 30%.
						heightPercent = settings.Pdf417HeightPercent - 50f;
					}
				}
				else
				{
					widthPercent = settings.Code128WidthPercent;
					heightPercent = settings.Code128HeightPercent;
				}
			}
			else
			{
				widthPercent = settings.Code39WidthPercent;
				heightPercent = settings.Code39HeightPercent;
			}
		}
		else
		{
			widthPercent = settings.Ean13WidthPercent;
			heightPercent = settings.Ean13HeightPercent;
		}
		// With width 200 and a percentage of 25, width becomes 250, then is capped at maxWidth;
		// height has no cap, and a negative percentage shrinks either value.
		width += width / 100f * widthPercent;
		if (width > maxWidth)
		{
			width = maxWidth;
		}
		height += height / 100f * heightPercent;
	}

	private static bool libraryLoaded;

	[DllImport("gdi32.dll")]
	private static extern bool DeleteObject(IntPtr hObject);
}
