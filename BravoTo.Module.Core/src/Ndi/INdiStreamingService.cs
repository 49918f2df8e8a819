/*
 * Entry point for NDI streaming. It exposes the receiver and sender services and accepts line
 * registration, line removal and config changes keyed by device name, account index and studio.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Ndi.Receiver;
using BravoTo.Module.Core.Ndi.Sender;

using System.Collections.Generic;


namespace BravoTo.Module.Core.Ndi
{
    public interface INdiStreamingService
    {
        INdiReceiverService Receiver { get; }


        INdiSenderService Sender { get; }


        void LineRegistered(string deviceName, int accountIndex, IEnumerable<int> studios);


        void LineRemoved(string deviceName, int accountIndex);


        void ResetAllConfigs();


        void ResetConfig(string deviceName, int studio);


        void UpdateConfig(NdiConfig config);
    }
}
