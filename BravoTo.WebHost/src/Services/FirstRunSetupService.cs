/*
 * Holds the flag Startup checks to redirect requests to initial setup.
 */
namespace BravoTo.WebHost.Services
{
    public class FirstRunSetupService
    {
        public bool IsSetupRequired { get; set; }
    }
}
