namespace Ixretix.Objects
{
    /// <summary>
    /// The permissions of a user or group on an archive, inbox or search (a row of ssSecurity).
    /// </summary>
    public class Security
    {
        public int ArchiveId { get; set; }
        public string User { get; set; }
        public int Type { get; set; }
        public int Permissions { get; set; }
    }

    /// <summary>
    /// The properties a user has on a search.
    /// </summary>
    public class SearchSecurity
    {
        public int Id { get; set; }
        public int Properties { get; set; }
    }

    /// <summary>
    /// A web-login user.
    /// </summary>
    public class RolesUser
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Mobile { get; set; }
        public string HashedPassword { get; set; }
    }
}
