// Stand-in for Camera.MAUI's barcode options, decoder and event: a camera frame (BGRA) is decoded
// with ZXing.Net.
using SkiaSharp;
using ZXingNet = global::ZXing;

namespace Camera.MAUI
{
    /// <summary>
    /// This stub has only QR_CODE, unlike Camera.MAUI, whose BarcodeFormat lists many barcode
    /// formats.
    /// </summary>
    public enum BarcodeFormat { QR_CODE }

    public class BarcodeDecodeOptions
    {
        public bool AutoRotate { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; } = [];
        public bool ReadMultipleCodes { get; set; }
        public bool TryHarder { get; set; }
        public bool TryInverted { get; set; }
    }
}

namespace Camera.MAUI.ZXingHelper
{
    public class BarcodeEventArgs(ZXingNet.Result[] result) : EventArgs
    {
        public ZXingNet.Result[] Result { get; } = result;
    }
}

namespace Camera.MAUI.ZXing
{
    public class ZXingBarcodeDecoder
    {
        internal ZXingNet.Result[] Decode(SKBitmap frame, BarcodeDecodeOptions options)
        {
            var reader = new ZXingNet.BarcodeReaderGeneric
            {
                AutoRotate = options.AutoRotate,
                Options = new ZXingNet.Common.DecodingOptions
                {
                    PossibleFormats = options.PossibleFormats.Select(f => Enum.Parse<ZXingNet.BarcodeFormat>(f.ToString())).ToList(),
                    TryHarder = options.TryHarder,
                    TryInverted = options.TryInverted,
                }
            };
            var source = new ZXingNet.RGBLuminanceSource(frame.Bytes, frame.Width, frame.Height, ZXingNet.RGBLuminanceSource.BitmapFormat.BGRA32);
            return options.ReadMultipleCodes
                ? reader.DecodeMultiple(source) ?? []
                : reader.Decode(source) is { } result ? [result] : [];
        }
    }
}
