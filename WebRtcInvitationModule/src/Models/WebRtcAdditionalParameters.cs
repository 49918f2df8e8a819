/*
 * Holds extra invitation options; Accounts starts as an empty array, while Lang starts null.
 */
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Data.Common;

namespace WebRtcInvitationModule.Models
{
  public class WebRtcAdditionalParameters
  {
    public bool MultipleConnections { get; set; }
    public int[] Accounts { get; set; } = Array.Empty<int>();
    public string Lang { get; set; }
  }
}
