using System.Collections.Generic;

namespace Ixretix.ApiConnector.Models
{
    /// <summary>
    /// A list as the web API sends it, before it is turned into an Ixretix.Objects.List.
    /// </summary>
    public class DumbList
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public List<string> Items { get; set; }
    }
}
