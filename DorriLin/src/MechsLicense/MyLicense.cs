using System;

namespace MechsLicense
{
    /// <summary>
    /// The product's licence as read from a signed license.lic: the issue date, the number of
    /// days it runs from then, and the connection string of the licence database. Public
    /// setters and the default constructor are there for the XML deserialiser.
    /// </summary>
    public class MyLicense : QLicense.LicenseEntity
    {
        public DateTime CreateDateTime { get; set; }
        public int LicenseDays { get; set; }
        public string ConnStr { get; set; }
    }
}
