using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A registered database.
    /// </summary>
    public class Database
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The databases a user may see.
    /// </summary>
    public class DatabaseList
    {
        public List<Database> Databases { get; set; }
    }

    /// <summary>
    /// The archives of a database.
    /// </summary>
    public class ArchiveList
    {
        public List<Archive> Archives { get; set; }
    }

    /// <summary>
    /// The login used for a database server: Type, User and Pass.
    /// </summary>
    public class AdminAuth
    {
        /// <summary>
        /// SQL for a SQL Server login, otherwise Windows.
        /// </summary>
        public string Type { get; set; }
        public string User { get; set; }
        public string Pass { get; set; }
    }
}
