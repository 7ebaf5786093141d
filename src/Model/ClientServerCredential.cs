/*
 * Login details stored for a server, linked to it by ServerId, with optional user name and
 * password.
 */
namespace test.Model
{
    public class ClientServerCredential
    {
        public string CredentialId { get; set; }
        public string ServerId { get; set; } = null!;

        public string? UserName { get; set; } = null!;

        public string? Password { get; set; } = null!;

        public string? UName { get; set; } = null!;

    }
}
