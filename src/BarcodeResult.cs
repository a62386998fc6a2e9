/// <summary>
/// A barcode made by BarcodeFactory: Width x Height pixels packed one bit a pixel into Bits (1 = dark,
/// least significant bit first, rows not padded); CroppedImage is the cropped render, ScaledImage the
/// scaled one and DisplayImage the picture to show or print.
/// </summary>
public class BarcodeResult
{
    public int Width;
    public int Height;
    public byte[] Bits;
    public System.Drawing.Image CroppedImage;
    public System.Drawing.Image ScaledImage;
    public System.Drawing.Image DisplayImage;
}
