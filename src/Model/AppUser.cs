/*
 * Plain data holder for a user's name, password and one-character category.
 */
namespace test.Model
{
    public class AppUser
    {
        public string UNAME { get; set; } = null!;
        public string Password { get; set; } = null!; 
        public char UserCategory {get;set;}
    }
}
