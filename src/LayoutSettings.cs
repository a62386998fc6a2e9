/// <summary>
/// How much BarcodeFactory.ApplyBarcodeScale grows each barcode type's width and height, in
/// percent; all zero after construction.
/// </summary>
public sealed class LayoutSettings
{
    public int Ean13WidthPercent;
    public int Ean13HeightPercent;
    public int Code39WidthPercent;
    public int Code39HeightPercent;
    public int Code128WidthPercent;
    public int Code128HeightPercent;
    public int Pdf417WidthPercent;
    public int Pdf417HeightPercent;
    public int QrCodeWidthPercent;
    public int QrCodeHeightPercent;

    public LayoutSettings()
    {
    }
}
