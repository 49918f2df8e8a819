using System;
using BravoTo.Module.MicrosoftTeamsBot.Bot;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{

    /// <summary>
    /// Teams Bot Exception
    /// </summary>
    /// <seealso cref="System.Exception" />
    public class TeamsBotException : Exception
    {
        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        /// <value>
        /// The error code.
        /// </value>
        public TeamsBotErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TeamsBotException"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="message">The message.</param>
        public TeamsBotException(TeamsBotErrorCode errorCode, string message) : base(message)
        {
            // Code for the failure; callers can branch on it without parsing the message.
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TeamsBotException"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public TeamsBotException(TeamsBotErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
        {
            // Same as the two-argument form, but keeps the inner exception as the cause.
            ErrorCode = errorCode;
        }
    }
}
