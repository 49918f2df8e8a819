/*
 * Accepts call created and ended notifications per account, device and studio, and raises start
 * and stop receive events keyed by device name and studio.
 */
using System;

namespace BravoTo.Module.Core.Ndi.Receiver
{
    internal interface INdiReceiverStateManager
    {
        event Action<string, int> StartReceive;
        event Action<string, int> StopReceive;


        void NotifyCallCreated(int accountIndex, string deviceName, int studio);
        void NotifyCallEnded(int accountIndex, string deviceName, int studio);
    }
}
