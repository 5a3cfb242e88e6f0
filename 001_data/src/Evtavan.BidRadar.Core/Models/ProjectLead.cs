using System;

namespace Evtavan.BidRadar.Core.Models
{
    // One row of the Leads table
    public sealed class ProjectLead
    {
        /// <summary>
        /// Source, Address and Name together form the table's unique key; UpsertManyAsync trims
        /// them and drops a lead if any of them is blank.
        /// </summary>
        public long Id { get; set; }
        public string Source { get; set; } = "";
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public string? City { get; set; }
        public string? State { get; set; }
        public string? County { get; set; }

        public double? Valuation { get; set; }
        public string? Stage { get; set; }
        public string? StatusReason { get; set; }

        /// <summary>
        /// Stored as UTC round-trip ("o") text, so purging and ordering compare it as a string.
        /// </summary>
        public DateTime SeenUtc { get; set; }

        public int Score { get; set; }
        public string? Why { get; set; }

        public string? SourceUrl { get; set; }

        // extra permit fields (optional)
        public string? PermitNumber { get; set; }
        public string? ApplicationNumber { get; set; }
        public string? ProcessNumber { get; set; }

        public string? PropertyType { get; set; }
        public string? ScopeOfWork { get; set; }
        public string? WorkItems { get; set; }

        public double? TotalCost { get; set; }
        public double? NewAdditionCost { get; set; }
        public double? RemodelingCost { get; set; }

        /// <summary>
        /// Stored as UTC round-trip text, or NULL when unset.
        /// </summary>
        public DateTime? AppliedUtc { get; set; }
        public DateTime? PlanAcceptedUtc { get; set; }
        public DateTime? IssuedUtc { get; set; }

        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        public string? CompanyName { get; set; }
        public string? CompanyAddress { get; set; }
        public string? CompanyCity { get; set; }
        public string? CompanyZip { get; set; }
        public string? CompanyLicense { get; set; }
    }
}
