using BravoTo.Module.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools
{
    public interface ICollaborationTool
    {
        event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate CallAdded;

        event CollaborationToolsFunctionDelegates.CollaborationServerCallRemovedDelegate CallRemoved;

        event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate CallConnectionEstablished;

        event CollaborationToolsFunctionDelegates.CollaborationToolVideoReceivedDelegate VideoReceived;

        event CollaborationToolsFunctionDelegates.CollaborationToolVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;

        /// <summary>
        /// Returns true, iff a call exists with the given device name and account index 
        /// and the collaboration call state is established.
        /// </summary>
        bool IsCallActive(string deviceName, int accountIndex);

        /// <summary>
        /// Requests a new key frame from the client speficied by deviceName and accountIndex
        /// </summary>
        void RequestVideoKeyFrame(string deviceName, int accountIndex);

        /// <summary>
        /// Returns all devices for which the collaboration server participant joined a meeting recently.
        /// </summary>
        IEnumerable<HybridStudioInfo> GetRelevantDevices();

        /// <summary>
        /// Returns all accounts that use the collaboration service.
        /// </summary>
        IEnumerable<AccountInfo> GetAccounts();

        /// <summary>
        /// Returns all accounts that use the collaboration service for a specific device.
        /// </summary>
        IEnumerable<AccountInfo> GetAccounts(string deviceName);

        /// <summary>
        /// Returns all accounts that use the collaboration service for a specific device's studio.
        /// </summary>
        IEnumerable<AccountInfo> GetAccounts(string deviceName, int studio);

        /// <summary>
        /// Returns all calls that use the collaboration service.
        /// </summary>
        IEnumerable<CollaborationServerCallInfo> GetCalls();

        /// <summary>
        /// Returns all calls that use the collaboration service from a specific device.
        /// </summary>
        IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName);

        /// <summary>
        /// Returns all calls that use the collaboration service from a specific device's studio.
        /// </summary>
        IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName, int studio);

        /// <summary>
        /// Ends the call from the client specified by deviceName and accountIndex
        /// </summary>
        /// <returns>
        /// true if call could be sucessfully ended or account wasn't in a call;
        /// false if account does not exist
        /// </returns>
        bool EndCall(string deviceName, int accountIndex);

        /// <summary>
        /// Resets the voice over IP server and ends all ongoing calls.
        /// </summary>
        Task Reset();

        /// <summary>
        /// Terminates the service to free all ports.
        /// </summary>
        Task Terminate();

        /// <summary>
        /// Statistics over all calls of this tool.
        /// </summary>
        MediaStatistics GetMediaStatistics();

        /// <summary>
        /// Statistics for the call of one account on one device.
        /// </summary>
        AudioStatistics GetAudioStatistics(string deviceName, int accountIndex);

        VideoStatistics GetVideoStatistics(string deviceName, int accountIndex);
    }
}
