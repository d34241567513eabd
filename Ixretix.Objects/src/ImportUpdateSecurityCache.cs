/*
 * Groups three lists of Guid and three-int tuples, kept apart for annotation, field data and table
 * data.
 */
using System;
using System.Collections.Generic;

namespace Ixretix.Objects
{
    public class ImportUpdateSecurityCache
    {
        /// <summary>
        /// All three lists start empty, so callers can add to them without a null check.
        /// </summary>
        public ImportUpdateSecurityCache()
        {
            this.AnnotationUpdateList = new List<Tuple<Guid, int, int, int>>();
            this.FieldDataUpdateList = new List<Tuple<Guid, int, int, int>>();
            this.TableDataUpdateList = new List<Tuple<Guid, int, int, int>>();

        }
        public List<Tuple<Guid, int, int, int>> AnnotationUpdateList { get; set; }
        public List<Tuple<Guid, int, int, int>> FieldDataUpdateList { get; set; }
        public List<Tuple<Guid, int, int, int>> TableDataUpdateList { get; set; }
    }
}
