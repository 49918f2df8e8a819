using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace BravoTo.Module.Common.Validation
{
    public static class TcpValidation
    {
        /// <summary>
        /// Returns false if any active TCP connection uses this port locally; listening-only
        /// sockets are not in this list.
        /// </summary>
        public static bool CheckLocalTcpPort(int port)
        {
            bool isAvailable = true;

            // Evaluate current system tcp connections. This is the same information provided
            // by the netstat command line application, just in .Net strongly-typed object
            // form.  We will look through the list, and if our port we would like to use
            // in our TcpClient is occupied, we will set isAvailable to false.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            foreach (TcpConnectionInformation tcpi in tcpConnInfoArray)
                if (tcpi.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }

            return isAvailable;
        }

        /// <summary>
        /// True if a TCP connection to host and port opens; any exception, such as DNS failure or
        /// refusal, gives false.
        /// </summary>
        public static async Task<bool> TryConnect(string host, int port)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                client.Close();
            }
        }
    }
}
