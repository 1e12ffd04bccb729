/*
 * One expense captured against an asset: who captured it and when, the expense date, type and
 * amount, optional driver, department, project and odometer links, and the matching display names.
 */
using System;

namespace DrataNix.Api.Model.v3
{
    public class AssetExpense
    {
        public int OrganisationId { get; set; }
        public int ExpenseId { get; set; }
        public DateTime DateCapturedUtc { get; set; }
        public int UserCaptured { get; set; }
        public DateTime DateUtc { get; set; }
        public byte ExpenseTypeId { get; set; }
        
        public int AssetId { get; set; }
        public int? DriverId { get; set; }
        public int? DepartmentId { get; set; }
        public int? ProjectId { get; set; }
        /// <summary>
        /// Nullable long, so an expense may carry no odometer reading.
        /// </summary>
        public long? OdometerMeters { get; set; }
        /// <summary>
        /// Decimal keeps the amount exact in base ten and avoids binary floating-point rounding.
        /// </summary>
        public decimal Amount { get; set; }
        
        public string Comment { get; set; }
        public string AssetName { get; set; }
        public string DriverName { get; set; }
        public string DepartmentName { get; set; }
        public string ProjectName { get; set; }
        public string ExpenseTypeName { get; set; }
    }
}
