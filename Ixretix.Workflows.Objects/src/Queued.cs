using System.Collections.Generic;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// The queue a process waits in: the queue node, who may act on it and the actions offered.
    /// </summary>
    public class Queued
    {
        /// <summary>
        /// Key of the queue node.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public int ProcessID { get; set; }
        public List<string> UsersAndGroups { get; set; }
        public List<APIModels.Action> Actions { get; set; }
    }
}
