/// <summary>
/// A barcode made by BarcodeFactory: jp x jq pixels packed one bit a pixel into jr (1 = dark,
/// least significant bit first, rows not padded); js is the cropped render, jt the scaled one and
/// ju the picture to show or print.
/// </summary>
public class BarcodeResult
{
    public int jp;
    public int jq;
    public byte[] jr;
    public System.Drawing.Image js;
    public System.Drawing.Image jt;
    public System.Drawing.Image ju;
}
