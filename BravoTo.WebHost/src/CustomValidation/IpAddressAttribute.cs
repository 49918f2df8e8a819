using System.ComponentModel.DataAnnotations;
using System.Net;

namespace BravoTo.WebHost.CustomValidation
{
    /// <summary>
    /// Accepts an IPv4 or IPv6 address; an empty value is left to [Required].
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class IpAddressAttribute : ValidationAttribute
    {
        public IpAddressAttribute() : base("The field {0} must be a valid IP address.")
        {
        }

        public override bool IsValid(object value)
        {
            string text = value as string;
            return string.IsNullOrEmpty(text) || IPAddress.TryParse(text, out _);
        }
    }
}
