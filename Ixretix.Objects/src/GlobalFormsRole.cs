/*
 * Holds one forms role as a plain set of settable properties, filled in one step by a constructor
 * that takes every value.
 */
using System;
using MongoDB.Bson;

namespace Ixretix.Objects
{
    public class GlobalFormsRole
    {
        /// <summary>
        /// Each argument is stored unchanged in the property of the same name, except isDefault,
        /// which goes to Default; nothing is checked, so nulls pass through.
        /// </summary>
        public GlobalFormsRole(string id, string title, string description, string machineName, DateTime modified, DateTime created, bool admin, bool isDefault)
        {
            this._id = id;
            this.Title = title;
            this.Description = description;
            this.MachineName = machineName;
            this.Modified = modified;
            this.Created = created;
            this.Admin = admin;
            this.Default = isDefault;
        }

        public string _id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string MachineName { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Created { get; set; }
        public bool Admin { get; set; }
        public bool Default { get; set; }
    }
}
