using BravoTo.Module.Core.Models;

using System.Threading.Tasks;


namespace BravoTo.Module.Core.Services.Email {
    /// <summary>
    /// Sends e-mail; the outcome is in SendEmailResult.
    /// </summary>
    public interface IEmailSender {

        /// <summary>Sends an email based on the options given</summary>
        /// <param name="options">Options for sending, like the email content and addresses</param>
        Task<SendEmailResult> Send(SendEmailOptions options);
    }
}
