/*
 * Holds an ID, a list of field IDs and a rectangular string grid.
 */
using System.Collections.Generic;

namespace Ixretix.Objects
{
    public class TableFieldItem
    {
        public int Id { get; set; }
        public List<int> Fields { get; set; }
        public string[,] Data { get; set; }
    }
}
