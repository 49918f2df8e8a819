/*
 * Encodes a text as a QR code with high error correction and returns it as BMP image bytes.
 */
using Net.Codecrete.QrCodeGenerator;

namespace BravoTo.Module.Core.Services.Email
{
    public class QRHelper
    {
        public static byte[] GenerateQr(string link)
        {
            var qr = QrCode.EncodeText(link, QrCode.Ecc.High);
            return qr.ToBmpBitmap(2, 5);
        }
    }
}
