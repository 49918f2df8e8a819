namespace BravoTo.WebHost.Identity;

using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The single source of truth for the password rules.
/// </summary>
public static class PasswordRules
{
  /// <summary>
  /// Keep these values in line with the Identity options and any text shown to users. The length is
  /// counted in characters.
  /// </summary>
  public const int RequiredLength = 10;
  /// <summary>
  /// Only advised to users, not enforced.
  /// </summary>
  public const int RecommendedLength = 15;
  public const int RequiredUniqueChars = 4;
  public const bool RequireDigit = true;
  public const bool RequireLowercase = true;
  public const bool RequireUppercase = true;
  public const bool RequireNonAlphanumeric = true;
}
