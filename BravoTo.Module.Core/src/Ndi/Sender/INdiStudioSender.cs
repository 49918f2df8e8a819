/*
 * Per-studio sender. Its methods take only an account index, because the studio and device are
 * fixed for each instance. Accounts must be added with AddAccount before they appear in
 * RegisteredAccounts.
 */
using BravoTo.Module.Core.Models;

using System;
using System.Collections.Generic;


namespace BravoTo.Module.Core.Ndi.Sender
{
    internal interface INdiStudioSender
    {
        IEnumerable<int> RegisteredAccounts { get; }

        event Action<int, bool> OutputStateChanged;


        event Action<int, int> OutputChannelSelectionChanged;


        void UpdateConfig(NdiConfig config);


        void ResetConfig();


        void AddAccount(int accountIndex);


        void RemoveAccount(int accountIndex);


        bool IsOutputActive(int accountIndex);


        void SendAudio(int accountIndex, short[] pcmData, int samplingRate, int channelCount, long timeStamp);


        void SendVideo(int accountIndex, VideoBuffer video);


        void SetOutputState(int accountIndex, bool set, string callerInfo = "");


        /// <summary>
        /// Declared as a plain method rather than through IDisposable, so a using statement will
        /// not call it; callers must invoke it explicitly.
        /// </summary>
        void Dispose();


        // Switch off output states for all registered accounts
        void SetAllOutputsToFalse();


        /// <summary>
        /// Takes the array by ref, unlike the out parameter on INdiSenderService.GetOutputChannels.
        /// </summary>
        bool GetOutputChannels(ref int[] ndiChannels);


        void SetOutputChannel(int accountIndex, int ndiChannel);
    }
}
