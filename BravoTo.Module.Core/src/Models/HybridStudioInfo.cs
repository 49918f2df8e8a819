/*
 * Names one studio with a HybridDeviceType value and a studio number.
 */
using System;

namespace BravoTo.Module.Core.Models
{
    public class HybridStudioInfo
    {
        public string Name { get; set; }
        public HybridDeviceType Type { get; set; }
        public int Studio { get; set; }
    }
}
