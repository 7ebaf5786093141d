/*
 * Role assignment entry returned inside a User.
 */
using Newtonsoft.Json;
namespace test.Model
{
    public class UserRole
    {
        /// <summary>
        /// The owning user's name is left out when the object is serialized to JSON.
        /// </summary>
        [JsonIgnore]
        public string UName { get; set; } = null!;
        public string Role { get; set; }
        public string Description { get; set; }
        public string AccessBy { get; set; }
    }
}
