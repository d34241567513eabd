namespace Ixretix.Objects
{
    /// <summary>
    /// A database as the admin API creates and returns it.
    /// </summary>
    public class AdminDatabase
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The SQL Server (host\instance) of the database.
        /// </summary>
        public string Server { get; set; }
        public AdminAuth Auth { get; set; }
    }
}
