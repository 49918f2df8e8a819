namespace WebRtcInvitationModule.Services.Email;

public static class QRHelper
{
    public static byte[] GenerateQr(string link)
    {
        var qr = Net.Codecrete.QrCodeGenerator.QrCode.EncodeText(link, Net.Codecrete.QrCodeGenerator.QrCode.Ecc.High);
        
        // Returns standard 1-bit uncompressed BMP, which is natively supported by Windows and Outlook.
        return qr.ToBmpBitmap(2, 5);
    }
}
