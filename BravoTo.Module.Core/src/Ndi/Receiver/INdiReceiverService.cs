/*
 * Receiver side of NDI: raises an event per received video, lists receivers and reports metrics
 * per device and studio.
 */
using BravoTo.Module.Core.Models;

using System;
using System.Collections.Generic;


namespace BravoTo.Module.Core.Ndi.Receiver
{
    public interface INdiReceiverService
    {
        event EventHandler<NdiVideoReceivedEventArgs> NdiVideoReceived;


        NdiVideoReceiverMetrics GetMetrics(string deviceName, int studio);


        IEnumerable<NdiReceiverInfo> GetReceivers();
    }
}
