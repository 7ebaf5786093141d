/*
 * Client licence record bound from request bodies, with data annotations that model validation
 * checks before an action runs; failures are reported through ModelStateValidator. It holds
 * identity and contact fields, licence limits and usage counters, expiry dates, patch numbers and
 * an optional nested DirectorAppDetails.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace test.Model
{
    public class Client
    {
        public string ClientId { get; set; }

        [Required]
        [RegularExpression(@"^\d{9}$", ErrorMessage = "Pan must be 9 Digit value")]
        public string Pan { get; set; } = null!;

        [Required]
        [MaxLength(250)]
        public string CName { get; set; } = null!;

        [Required]
        [MaxLength(250)]
        public string CAddress { get; set; } = null!;

        [Required]
        [MaxLength(250)]
        public string Email { get; set; } = null!;

        [Required]
        [MaxLength(15)]
        public string Mobile { get; set; } = null!;

        [Required]
        [MaxLength(200)]
        public string Alias { get; set; } = null!;

        [Required]
        public int Branches { get; set; }
        [Required]
        public int Terminals { get; set; }
        [Required]
        public int ConcurrentUsers { get; set; }
        public string lastModifiedBy { get; set; }
        public int UsedTerminals { get; set; }
        public bool isTerminalRegistered { get; set; }
        public int UsedBranches { get; set; }
        public bool isBranchRegistered { get; set; }
        /// <summary>
        /// Branch licence expiry is stored apart from the client-wide LicenseExpiryDate below.
        /// </summary>
        public DateTime branchLicenseExpiryDate { get; set; }
        public bool isIrdBillingApproved { get; set; }
        public bool isOffline { get; set; }
        public string appId { get; set; }
        [Required]
        public DateTime LicenseExpiryDate { get; set; }
        /// <summary>
        /// Nested object; it stays null when the request omits it.
        /// </summary>
        public DirectorAppDetails directorAppDetail { get; set; }
        public int BillingPatch { get; set; }
        public int BackendPatch { get; set; }
        public int WinKotPatch { get; set; }
        public int updaterPatch { get; set; }
        public bool isDemo { get; set; }
    }
}
