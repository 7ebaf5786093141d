/*
 * Database server entry tied to a client, with each string field required and limited to 1–50
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace test.Model
{
    public class ClientServer
    {
        public string ServerId { get; set; }
        [Required]
        [MinLength(1), MaxLength(50)]
        public string ClientId { get; set; } = null!;

        [Required]
        [MinLength(1), MaxLength(50)]
        public string ServerName { get; set; } = null!;


        [Required]
        [MinLength(1), MaxLength(50)]
        public string ServerAddress { get; set; } = null!;

        [Required]
        [MinLength(1), MaxLength(50)]
        public string InitialCatalog { get; set; } = null!;
    }
}
