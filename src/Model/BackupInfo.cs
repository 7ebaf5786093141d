/*
 * Serializable record describing a backup source: company PAN, branch, fiscal id, host name and
 * the most recent login time.
 */
using System;
using Newtonsoft.Json;

namespace test.Model
{
    public class BackupInfo
    {
        public string CompanyPan { get; set; }
        public string Branch { get; set; }
        public string PhiscalId { get; set; }
        public string HostName { get; set; }
        public DateTime LastLoginDate { get; set; }
    }
}
