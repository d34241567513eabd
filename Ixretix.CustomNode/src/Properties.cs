using Newtonsoft.Json;
using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Class that provides access to properties associated with the process that it applies to.
    /// </summary>
    public class Properties
    {
        /// <summary>
        /// Every read and write goes straight through this helper; nothing is cached here.
        /// </summary>
        private ProcessHelper Helper { get; set; }

        internal Properties(ProcessHelper helper)
        {
            Helper = helper;
        }

        /// <summary>
        /// Gets all of the property names on the process.
        /// </summary>
        /// <returns>List of the process properties names.</returns>
        public List<string> GetPropertyNames() => Helper.GetPropertyNames();

        /// <summary>
        /// Gets the specified property value.
        /// </summary>
        /// <param name="name">The name of the process property name.</param>
        /// <returns>An object corresponding to the executing process properties value.</returns>
        public dynamic GetPropertyByName(string name) => JsonConvert.DeserializeObject<dynamic>(Helper.GetPropertyJsonByName(name));

        /// <summary>
        /// Saves any changes to the process property to the database.
        /// </summary>
        /// <param name="property">The property object whose changes need to be saved.</param>
        public void SaveProperty(dynamic property) =>
            Helper.SaveProperty(JsonConvert.SerializeObject(property));

        /// <summary>
        /// Sets a property with the provided value.
        /// </summary>
        /// <param name="name">The process property name.</param>
        /// <param name="value">The value to set on the specified process property.</param>
        public void SetSingleProperty(string name, string value) => 
            Helper.SetSingleProperty(name, value);

        /// <summary>
        /// Sets a property with the provided values.  This will only work if the property is a multi-value field, e.g. lists.
        /// </summary>
        /// <param name="name">The process property name.</param>
        /// <param name="values">The values to set on the specified process property.</param>
        public void SetMultiValueProperty(string name, IEnumerable<string> values) => 
            Helper.SetMultiValueProperty(name, values);

        /// <summary>
        /// Sets a property with the provided table values.  This will only work if the property is a conditional list.
        /// </summary>
        /// <param name="name">The process Property Name.</param>
        /// <param name="tableValues">The values to set on the specified process property.</param>
        public void SetTableFieldProperty(string name, Dictionary<string, List<string>> tableValues) => 
            Helper.SetTableFieldProperty(name, tableValues);

        /// <summary>
        /// Gets the first property value for a given property.
        /// </summary>
        /// <param name="name">The process Property Name.</param>
        /// <returns>An object corresponding to the executing process property value.</returns>
        public string GetSingleValue(string name) => 
            Helper.GetSingleValue(name);

        /// <summary>
        /// Gets all of a process' property values for a given property.
        /// </summary>
        /// <param name="name">The process Property Name.</param>
        /// <returns>List of strings representing the given property name's value.</returns>
        public List<string> GetMultiValue(string name) => 
            Helper.GetMultiValue(name);

        /// <summary>
        /// Gets a given property's fields.  This only works if the property is a conditional list.
        /// </summary>
        /// <param name="name">The process Property Name.</param>
        /// <returns>Dictionary of key value pairs clarifying the list of values belonging to the property name.</returns>
        public Dictionary<string, List<string>> GetTableFieldValues(string name) => 
            Helper.GetTableFieldValues(name);
    }
}
