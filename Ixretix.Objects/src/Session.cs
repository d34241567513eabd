/*
 * Describes a session: creator, creation time, database, search ID, and criteria keyed by int,
 * plus documents that extend Document with content search terms and field data.
 */
using System;
using System.Collections.Generic;

namespace Ixretix.Objects
{
    public class Session
    {
        public DateTime Created { get; set; }
        public string Creator { get; set; }
        public List<SessionDocument> Documents { get; set; }
        public int Database { get; set; }
        public int SearchId { get; set; }
        public Dictionary<int, String> SearchCriteria { get; set; }
    }
    public class SessionDocument : Document
    {
        public string[] ContentSearchTerms { get; set; }
        public Dictionary<int, string> FieldData { get; set; }
    }
}
