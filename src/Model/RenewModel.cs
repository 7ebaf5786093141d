/*
 * Licence reporting and renewal shapes used in request and response bodies.
 */
using System;

namespace test.Model
{
    /// <summary>
    /// Per-company licence summary with host, branch and terminal counts, last activity time and
    /// expiry date.
    /// </summary>
    public class LicenseSummary
    {
        public string CompanyName { get; set; }
        public string CompanyPan { get; set; }
        public int HostCount { get; set; }
        public int BranchCount { get; set; }
        public int TerminalCount { get; set; }
        public DateTime LastActivity { get; set; }
        /// <summary>
        /// Hosts and History are typed as sequences of object, so items of any shape serialize as
        /// they are.
        /// </summary>
        public System.Collections.Generic.IEnumerable<object> Hosts { get; set; }
        public System.Collections.Generic.IEnumerable<object> History { get; set; }
        public DateTime LicenseExpiryDate { get; set; }
    }

    /// <summary>
    /// Renewal request for one client and branch; the current expiry date is nullable, so it can be
    /// left out.
    /// </summary>
    public class RenewModel
    {
        public string ClientId { get; set; }
        public string BranchCode { get; set; }
        public string UserId { get; set; }
        public string Remarks { get; set; }
        public DateTime NewExpDate { get; set; }
        public DateTime? LicenseExpiryDate { get; set; }  
    }
}
