// Stand-in for the Spire.Barcode library (no package of it is served here): only the types and
// members BarcodeFactory uses, drawing the codes with ZXing.Net. Like the library's own renders,
// each image carries a blank band above the code, which BarcodeFactory crops off.
using System.Collections.Generic;
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.PDF417.Internal;

namespace Spire.Barcode
{
    public enum BarCodeType { EAN13, Code39, Code128, Pdf417, QRCode }

    public class BarcodeSettings
    {
        public string Data = string.Empty;
        public BarCodeType Type;
        public float LeftMargin = 5f;
        public float RightMargin = 5f;
        /// <summary>Bar height in millimetres.</summary>
        public float BarHeight = 15f;
        public Font TextFont = new Font(FontFamily.GenericSansSerif, 8f);
        public bool ShowText = true;
        public int ColumnCount;
    }

    public class BarCodeGenerator
    {
        private const int TopBand = 50;
        private static readonly Dictionary<BarCodeType, BarcodeFormat> Formats = new Dictionary<BarCodeType, BarcodeFormat>
        {
            { BarCodeType.EAN13, BarcodeFormat.EAN_13 }, { BarCodeType.Code39, BarcodeFormat.CODE_39 },
            { BarCodeType.Code128, BarcodeFormat.CODE_128 }, { BarCodeType.Pdf417, BarcodeFormat.PDF_417 },
            { BarCodeType.QRCode, BarcodeFormat.QR_CODE }
        };
        private readonly BarcodeSettings settings;

        public BarCodeGenerator(BarcodeSettings settings)
        {
            this.settings = settings;
        }

        public Image GenerateImage()
        {
            EncodingOptions options = new EncodingOptions
            {
                PureBarcode = !settings.ShowText,
                Margin = (int)settings.LeftMargin,
                Height = (int)(settings.BarHeight * 4)
            };
            if (settings.Type == BarCodeType.Pdf417 && settings.ColumnCount > 0)
                options.Hints[EncodeHintType.PDF417_DIMENSIONS] = new Dimensions(settings.ColumnCount, settings.ColumnCount, 2, 90);
            Bitmap code = new BarcodeWriter { Format = Formats[settings.Type], Options = options }.Write(settings.Data);
            Bitmap image = new Bitmap(code.Width, code.Height + TopBand);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(code, 0, TopBand, code.Width, code.Height);
            }
            return image;
        }
    }
}
