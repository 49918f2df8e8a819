/*
 * One TURN server entry: a URL with its username and password.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class WebRtcTurnServerModel
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
