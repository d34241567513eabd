namespace Ixretix.Objects
{
    /// <summary>
    /// An application package installed on a database.
    /// </summary>
    public class ApplicationPackage
    {
        public int ID { get; set; }
        public int DatabaseID { get; set; }
        public string PackageName { get; set; }
    }
}
