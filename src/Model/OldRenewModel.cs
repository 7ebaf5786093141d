/*
 * Renewal record holding the company, the acting user, remarks and the new expiry date; the old
 * expiry date may be absent.
 */
using System;
using Newtonsoft.Json;

namespace test.Model
{
    public class OldRenewModel
    {
        public string CompanyName { get; set; }
        public string CompanyPan { get; set; }
        public string UserId { get; set; }
        public string Remarks { get; set; }
        public DateTime NewExpDate { get; set; }
        public DateTime? OldExpDate { get; set; }
    }
}
