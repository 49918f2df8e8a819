/*
 * Exposes only the event through which forwarded client video frames reach consumers.
 */
using BravoTo.Module.Core.Models;
using System;

namespace BravoTo.Module.Core.ClientVideo
{
    public interface IClientVideoProvider
    {
        event Action<ClientVideoEventArgs> Video;
    }
}
