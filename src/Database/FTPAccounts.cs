/*
 * Plain row type for an account's login, server and in and out path settings; it has no navigation
 * properties and no constructor logic.
 */
namespace EvraNix.Database
{
    public class FTPAccounts
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string PasswordEnc { get; set; }
        public string Server { get; set; }
        public string Path { get; set; }
        public string PathOut { get; set; }
    }
}
