using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// An inbox of a database.
    /// </summary>
    public class Inbox
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// The inboxes of a database with the inbox options.
    /// </summary>
    public class InboxList
    {
        public int InboxOptions { get; set; }
        public List<Inbox> Inboxes { get; set; }
    }
}
