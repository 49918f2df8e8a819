/*
 * Lets a caller start a task without awaiting it while still logging any exception it throws to
 * the Graph logger. The compiler fills in the caller's member, file and line.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Graph.Communications.Common.Telemetry;

namespace BravoTo.Module.MicrosoftTeamsBot.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Being async void, this returns to the caller at the first incomplete await, so the
        /// task's outcome is handled only by the catch below.
        /// </summary>
        public static async void ForgetAndLogException(
            this Task task,
            IGraphLogger logger,
            string description = null,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                // A null, empty or whitespace description is replaced by the default text.
                description = string.IsNullOrWhiteSpace(description) ? "Exception while executing task." : description;
                logger.Error(ex, description, memberName: memberName, filePath: filePath, lineNumber: lineNumber);
            }
        }
    }
}
