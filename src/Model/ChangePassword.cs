/*
 * Request body carrying the current and the replacement password.
 */
using Newtonsoft.Json;
namespace test.Model
{
    public class ChangePassword
    {
        public string OldPassword { get; set; } = null!;
        public string NewPassword { get; set; } = null!;
    }
}
