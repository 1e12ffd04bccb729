/*
 * Driver record for an organisation. It holds identity and code, a serial number with its type,
 * supervisor, part-time and enabled flags, an optional department with its name, contact and
 * licence details, tax payer data and two start permissions.
 */
using System;

namespace DrataNix.Api.Model.v3
{
    public class Driver
    {
        public int OrganisationId { get; set; }
        public int DriverId { get; set; }
        public string Name { get; set; }
        public string DriverCode { get; set; }
        public byte SerialNumberType { get; set; }
        /// <summary>
        /// Raw bytes paired with the byte SerialNumberType; null until set.
        /// </summary>
        public byte[] SerialNumber { get; set; }
        public int RowVersion { get; set; }
        public bool IsSupervisor { get; set; }
        public bool IsPartTime { get; set; }
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public bool IsEnabled { get; set; }
        public int? AddressBookId { get; set; }
        public string EmailAddress { get; set; }
        public string LicenseNumber { get; set; }
        public DateTime? LicenseExpiryDate { get; set; }
        public string TaxPayerName { get; set; }
        public string TaxPayerReferenceNumber { get; set; }
        public bool AllowStartFromAssetList { get; set; }
        public bool AllowStartFromChecklist { get; set; }
    }
}
