/*
 * User account model with validation limits, division, roles and a disabled flag.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace test.Model
{
    public class User
    {
        [Required]
        [MaxLength(30)]
        public string username { get; set; } = null!;
        public string UserId { get; set; }

        [Required]
        [MaxLength(200)]
        public string email { get; set; }
        public string Password { get; set; } = null!;

        public string Division { get; set; } = null!;

        /// <summary>
        /// Roles come as an array of UserRole entries, each with its own description and access
        /// info.
        /// </summary>
        public UserRole[] roles { get; set; } = null!;
        public string Description { get; set; }
        /// <summary>
        /// Accounts are enabled unless the body sets this to true.
        /// </summary>
        public bool Disabled { get; set; } = false;
    }
}
