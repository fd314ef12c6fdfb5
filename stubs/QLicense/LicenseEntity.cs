// Stands in for the QLicense library (not served here), written for this project.
using System;

namespace QLicense
{
    /// <summary>
    /// Result of parsing a licence. Only OK lets a licence through; the default value (0) is
    /// Undefined, so a status that was never set refuses.
    /// </summary>
    public enum LicenseStatus
    {
        Undefined = 0,
        OK,
        Empty,
        Invalid,
        CryptographicError,
        HardwareNotMatched
    }

    /// <summary>
    /// Base of every licence: the signed XML document deserialises into a subclass of this.
    /// UID is the machine the licence was issued for.
    /// </summary>
    public class LicenseEntity
    {
        public string UID { get; set; }
    }
}
