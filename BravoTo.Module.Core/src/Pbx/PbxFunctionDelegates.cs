/*
 * Delegate types for PBX callbacks: a client registered, a client removed by its Guid, and
 * connection status changes.
 */
using BravoTo.Module.GarvidexTHPbx.Client;

using System;


namespace BravoTo.Module.Core.Pbx
{
    public static class PbxFunctionDelegates
    {
        public delegate void PbxClientRegisteredDelegate(IPbxClient client);
        public delegate void PbxClientRemovedDelegate(Guid sipClientId);
        public delegate void PbxConnectionStatusUpdateDelegate(bool isConnected);
    }
}
