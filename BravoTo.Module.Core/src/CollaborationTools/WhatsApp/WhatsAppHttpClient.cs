/*
 * Holds one process-wide HttpClient, built over a default HttpClientHandler, for shared reuse.
 */
using System.Net.Http;

namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    public static class WhatsAppHttpClient
    {
        public static readonly HttpClient Shared = new HttpClient(new HttpClientHandler());
    }
}
