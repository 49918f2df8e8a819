/*
 * Empty settings class with no members, so it carries no values.
 */
using BravoTo.Module.Domain.Enums;

namespace BravoTo.Module.Configuration.Models
{
    public class CS_GeneralSettings
    {       
    }
}
