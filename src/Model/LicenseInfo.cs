/*
 * A plain settable holder for licence-check details, plus one static host list that is shared
 * across all instances.
 */
using System;
using System.Collections.Generic;

namespace test.Model
{
    public class LicenseInfo
    {
        /// <summary>
        /// Hosts that pass the licence check without being recorded. Kept empty.
        /// </summary>
        public static List<string> IgnoreHosts = new List<string>();

        public string CompanyName { get; set; }
        public string CompanyPan { get; set; }
        public string Branch { get; set; }
        public string Terminal { get; set; }
        public string HostName { get; set; }
        public string AppName { get; set; }
        public int BuildNo { get; set; }
        public int CheckOnlineLicense { get; set; }
        /// <summary>
        /// When never set, this holds DateTime.MinValue.
        /// </summary>
        public DateTime LicenseExpiryDate { get; set; }
        public string LicenseMessage { get; set; }
    }
}
