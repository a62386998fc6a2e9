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
	/// Maps a barcode type name to one of the five builders and sets the printable image in ju.
	/// Unknown type names match no branch, and a barcode that is not made gives null.
	/// </summary>
	public static BarcodeResult GenerateBarcode(string barcodeType, string data, int width, int height)
	{
		// The flag is set only after Load returns, so a load that throws is tried again on the
		// next call.
		if (!BarcodeFactory.libraryLoaded)
		{
			Assembly.Load(StringTable.ajl(1640636978));
			BarcodeFactory.libraryLoaded = true;
		}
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
							result = BarcodeFactory.CreateSquareBarcode(data, width, height);
						}
					}
					else
					{
						result = BarcodeFactory.CreateColumnBarcode(data, width, height);
					}
				}
				else
				{
					result = BarcodeFactory.CreateCompactBarcode(data, width, height);
				}
			}
			else
			{
				result = BarcodeFactory.CreateTextlessBarcode(data, width, height);
			}
		}
		else
		{
			// This type is rendered at twice the requested height.
			result = BarcodeFactory.CreateBarcodeImage(data, width, height * 2);
		}
		if (result == null)
		{
			return null;
		}
		System.Drawing.Bitmap image = new System.Drawing.Bitmap(result.js, result.js.Width, result.js.Height);
		if (barcodeType == StringTable.ajl(1640654994))
		{
			result.ju = image;
		}
		else if (barcodeType == StringTable.ajl(1640655006))
		{
			// This type's printable image is twice the raster's size on both axes, e.g. 120x120
			// becomes 240x240.
			System.Drawing.Bitmap pictureBox2DMatrixBarcode = new System.Drawing.Bitmap(result.js, result.js.Width * 2, result.js.Height * 2);
			result.ju = pictureBox2DMatrixBarcode;
			image.Dispose();
		}
		else
		{
			result.ju = image;
		}
		return result;
	}

	public static BarcodeResult CreateBarcodeImage(string data, int width, int height)
	{
		BarcodeSettings settings = new BarcodeSettings();
		settings.Data = data;
		settings.Type = BarCodeType.EAN13;
		settings.LeftMargin = 3f;
		settings.RightMargin = 1f;
		settings.BarHeight = 18f;
		settings.TextFont = new System.Drawing.Font(settings.TextFont.FontFamily, 14f);
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(settings);
		System.Drawing.Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637126) + ex.Message);
			return null;
		}
		return BarcodeFactory.BuildBitmapData(barcodeImage, width, height, 44);
	}

	public static BarcodeResult CreateTextlessBarcode(string data, int width, int height)
	{
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(new BarcodeSettings
		{
			Data = data,
			Type = BarCodeType.Code39,
			ShowText = false
		});
		System.Drawing.Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637126) + ex.Message);
			return null;
		}
		return BarcodeFactory.BuildBitmapData(barcodeImage, width, height, 14);
	}

	public static BarcodeResult CreateCompactBarcode(string data, int width, int height)
	{
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(new BarcodeSettings
		{
			Data = data,
			Type = BarCodeType.Code128,
			ShowText = false
		});
		System.Drawing.Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637126) + ex.Message);
			return null;
		}
		return BarcodeFactory.BuildBitmapData(barcodeImage, width, height, 14);
	}

	public static BarcodeResult CreateColumnBarcode(string data, int width, int height)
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
		System.Drawing.Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637179) + ex.Message);
			return null;
		}
		// Height follows the rendered aspect ratio minus the cropped rows. For example, width 300
		// and a 150x100 render give 300/150*100 - 14 - 40 = 146.
		int cropTop = 14;
		height = (int)((float)width / (float)barcodeImage.Width * (float)barcodeImage.Height - (float)cropTop - 40f);
		return BarcodeFactory.BuildBitmapData(barcodeImage, width, height, cropTop);
	}

	public static BarcodeResult CreateSquareBarcode(string data, int width, int height)
	{
		BarCodeGenerator barCodeGenerator = new BarCodeGenerator(new BarcodeSettings
		{
			Data = data,
			Type = BarCodeType.QRCode,
			ShowText = false,
			LeftMargin = 1f,
			RightMargin = 1f
		});
		System.Drawing.Image barcodeImage = null;
		try
		{
			barcodeImage = barCodeGenerator.GenerateImage();
		}
		catch (Exception ex)
		{
			Global.WriteError(StringTable.ajl(1640637102) + ex.Message);
			return null;
		}
		// Cropping the extra top rows leaves the code square.
		int cropTop = barcodeImage.Height - barcodeImage.Width;
		return BarcodeFactory.BuildBitmapData(barcodeImage, width, height, cropTop);
	}

	/// <summary>
	/// Drops the top cropTop rows, scales to width x height and packs the pixels into a 1-bit
	/// buffer in jr. A bit of 1 means a dark pixel.
	/// </summary>
	public static BarcodeResult BuildBitmapData(System.Drawing.Image source, int width, int height, int cropTop)
	{
		System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(source.Width, source.Height - cropTop);
		using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
		{
			// Drawing at -cropTop shifts the image up, so its first cropTop rows fall outside the
			// bitmap.
			graphics.DrawImage(source, 0, -cropTop, source.Width, source.Height);
		}
		IntPtr hbitmap = bitmap.GetHbitmap();
		System.Drawing.Image image = System.Drawing.Image.FromHbitmap(hbitmap);
		DeleteObject(hbitmap);
		bitmap.Dispose();
		BarcodeResult result = new BarcodeResult();
		System.Drawing.Bitmap image2 = new System.Drawing.Bitmap(image, width, height);
		result.jp = width;
		result.jq = height;
		// Rounds up to whole bytes. For example, 10x3 = 30 bits needs 4 bytes. Rows are not
		// padded, so a row can start mid-byte.
		int byteCount = result.jp * result.jq / 8;
		if (byteCount * 8 < result.jp * result.jq)
		{
			byteCount++;
		}
		result.js = image;
		result.jt = image2;
		result.jr = new byte[byteCount];
		int byteIndex = 0;
		int bitIndex = 0;
		for (int y = 0; y < result.jq; y++)
		{
			for (int x = 0; x < result.jp; x++)
			{
				System.Drawing.Color pixel = image2.GetPixel(x, y);
				// A pixel counts as dark when R+G+B is below 386, about half of the 765 maximum.
				if (pixel.R + pixel.G + pixel.B < 386)
				{
					// Bits fill each byte from the least significant bit first, row by row.
					int bit = 1 << bitIndex;
					result.jr[byteIndex] = (byte)(result.jr[byteIndex] + (byte)bit);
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
	/// Grows width and height by the per-type percentages from the layout settings. For example,
	/// width 200 at 25% becomes 250.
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
							widthPercent = settings.Slot8;
							heightPercent = settings.Slot9;
						}
					}
					else
					{
						widthPercent = settings.Slot6;
						// This type's height percentage is offset by -50, so a setting of 50
						// leaves the height unchanged.
						heightPercent = settings.Slot7 - 50f;
					}
				}
				else
				{
					widthPercent = settings.Slot4;
					heightPercent = settings.Slot5;
				}
			}
			else
			{
				widthPercent = settings.Slot2;
				heightPercent = settings.Slot3;
			}
		}
		else
		{
			widthPercent = settings.Slot0;
			heightPercent = settings.Slot1;
		}
		width += width / 100f * widthPercent;
		// Only the width is clamped to maxWidth; the height has no limit.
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
