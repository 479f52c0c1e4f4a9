/*
 * Turns a URL into a frozen WPF image of its QR code, drawn at 8 pixels per module with medium
 * error correction.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace GalteNo
{
    public static class PairQr
    {
        public static BitmapImage Create(string url)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
            using (PngByteQRCode qr = new PngByteQRCode(data))
            using (MemoryStream stream = new MemoryStream(qr.GetGraphic(8, true)))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes during EndInit, so disposing the stream afterwards is allowed;
                // Freeze lets other threads use the image.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
