/*
 * Entity for one License row, read and written through generalEntities.License, with each property
 * mapping to one column.
 */
namespace IxveNo
{
    using System;
    
    public partial class License
    {
        public string UID { get; set; }
        public int DurationInDays { get; set; }
        public string Email { get; set; }
        public System.DateTime GenerateDate { get; set; }
        public string Product { get; set; }
        public string LicBase64 { get; set; }
        public int ID { get; set; }
        public bool isActive { get; set; }
    }
}
