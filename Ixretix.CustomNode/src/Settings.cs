using System.Collections.Generic;
using static Ixretix.CustomNode.SettingType;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Class that provides access to the settings of a node.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Gets the <c>Setting</c> objects configured in the node package.
        /// </summary>
        public Dictionary<string, Setting> NodeSettings { get; set; }

        /// <summary>
        /// The dictionary is stored by reference, not copied.
        /// </summary>
        internal Settings(Dictionary<string, Setting> settings)
        {
            NodeSettings = settings;
        }

        /// <summary>
        /// Gets a setting with exact matching name.
        /// </summary>
        /// <param name="name">The name of the setting in the nodeSettings.json file of the package.</param>
        /// <returns>A <c>Setting</c> object with exact matching name.</returns>
        public Setting GetSetting(string name)
        {
            // Lookup is exact on key, using the dictionary's own comparer, and a missing name
            // throws instead of returning null.
            if (!NodeSettings.TryGetValue(name, out var setting))
                throw new KeyNotFoundException();
            return setting;
        }

        /// <summary>
        /// Gets the string value of a setting with exact matching name.
        /// </summary>
        /// <param name="name">The name of the setting in the nodeSettings.json file of the package.</param>
        /// <returns>The string value of the setting with exact matching name.</returns>
        public string GetStringSetting(string name)
        {
            if (!NodeSettings.TryGetValue(name, out var setting))
                throw new KeyNotFoundException();

            // The stored type must match exactly; there is no conversion between setting types.
            if (setting.Type != String)
                throw new System.InvalidCastException();

            return setting.StringValue;
        }

        /// <summary>
        /// Gets the integer value of a setting with exact matching name.
        /// </summary>
        /// <param name="name">The name of the setting in the nodeSettings.json file of the package.</param>
        /// <returns>The integer value of the setting with exact matching name.</returns>
        public int GetIntSetting(string name)
        {
            if (!NodeSettings.TryGetValue(name, out var setting))
                throw new KeyNotFoundException();

            if (setting.Type != Int)
                throw new System.InvalidCastException();

            // An Int setting with no value throws here instead of returning zero.
            if (setting.IntValue == null)
                throw new System.InvalidOperationException();

            // The checks above make this cast safe from null.
            return (int)setting.IntValue;
        }

        /// <summary>
        /// Gets the boolean value of a setting with exact matching name.
        /// </summary>
        /// <param name="name">The name of the setting in the nodeSettings.json file of the package.</param>
        /// <returns>The boolean value of the setting with exact matching name.</returns>
        public bool GetBooleanSetting(string name)
        {
            if (!NodeSettings.TryGetValue(name, out var setting))
                throw new KeyNotFoundException();

            if (setting.Type != Boolean)
                throw new System.InvalidCastException();

            // A Boolean setting without a value throws instead of defaulting to false.
            if (setting.BooleanValue == null)
                throw new System.InvalidOperationException();

            return (bool)setting.BooleanValue;
        }

        /// <summary>
        /// Gets the list value of a setting with exact matching name.
        /// </summary>
        /// <param name="name">The name of the setting in the nodeSettings.json file of the package.</param>
        /// <returns>The list value of the setting with exact matching name.</returns>
        public List<string> GetListSetting(string name)
        {
            if (!NodeSettings.TryGetValue(name, out var setting))
                throw new KeyNotFoundException();

            if (setting.Type != List)
                throw new System.InvalidCastException();

            // The stored list itself is returned, so changes made by the caller affect the
            // setting.
            return setting.ListValue;
        }
    }
}
