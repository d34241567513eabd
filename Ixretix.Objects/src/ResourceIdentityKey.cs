/*
 * Scopes access by database, archive and document.
 */
namespace Ixretix.Objects
{
    public class ResourceIdentityKey
    {
        public ResourceIdentityKey()
        {
            this.Database = null;
            this.Archive = null;
            this.Document = null;
        }
        public ResourceIdentityKey(int? database, int? archive, int? document)
        {
            this.Database = database;
            this.Archive = archive;
            this.Document = document;
        }

        public int? Database { get; set; }
        public int? Archive { get; set; }
        public int? Document { get; set; }

        /// <summary>
        /// Checks levels from the database down: a null level in the key allows everything below
        /// it; otherwise the argument must match. For a key of (5, 2, null), (5, 2, 9) passes,
        /// while (5, 3) and (5) fail because their archive is not 2.
        /// </summary>
        public bool AllowsResource(int database, int? archive = null, int? document = null)
        {
            if (this.Database == null) return true;
            else if (database != this.Database) return false;

            else if (this.Archive == null) return true;
            else if (archive != this.Archive) return false;

            else if (this.Document == null) return true;
            else if (document != this.Document) return false;

            else return true;
        }

    }
}
