namespace BravoTo.Module.Core.Models
{
    /// <summary>
    /// Values of EmailSenderConfig.SendMethod.
    /// </summary>
    public static class EmailSendMethod
    {
        public const int Smtp = 0;
        public const int GraphApi = 1;
    }
}
