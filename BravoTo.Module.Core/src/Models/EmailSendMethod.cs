namespace BravoTo.Module.Core.Models
{
    /// <summary>
    /// Values of the monitoring e-mail sender's SendMethod, as the Monitoring page offers them.
    /// </summary>
    public static class EmailSendMethod
    {
        public const int GraphApi = 0;
        public const int Smtp = 1;
    }
}
