/*
 * Login model; validation rejects a request that lacks either Username or Password.
 */
using System.ComponentModel.DataAnnotations;

namespace WebRtcInvitationModule.Models
{
  public class LoginRequest
  {
    [Required(ErrorMessage = "Username is required.")]
    public string? Username { get; set; }

    [Required(ErrorMessage = "Password is required.")]
    public string? Password { get; set; }
  }

}
