/*
 * Abstract handle on one process, marshalled by reference. It exposes the process id, type and
 * page count, and edits the list of pages. It reads and writes single, multi-value and table
 * properties, sets the status and current node, and gets or saves the whole process as JSON.
 */
using System.Collections.Generic;

namespace Ixretix.CustomNode.Helpers
{
    public abstract class ProcessHelper : RemoteObject
    {
        /// <summary>
        /// Public field rather than abstract member, so callers set it directly; BaseHelper also
        /// pairs a cache directory with process JSON.
        /// </summary>
        public string CacheDirectory;

        public abstract int PageCount { get; }

        public abstract int ProcessId { get; }

        public abstract ProcessType ProcessType { get; }

        public abstract void AddHistory(string message);

        public abstract void AddPage(string path);

        public abstract void InsertPage(string path, int index);

        public abstract void ClearPages();

        public abstract int GetDocumentArchiveId();

        public abstract int GetDocumentDatabaseId();

        public abstract int GetDocumentId();

        public abstract List<string> GetMultiValue(string name);

        public abstract string GetPage(int index);

        public abstract List<string> GetPages();

        public abstract string GetProcessJson();

        public abstract string GetPropertyJsonByName(string name);

        public abstract List<string> GetPropertyNames();

        public abstract string GetSingleValue(string name);

        /// <summary>
        /// Table values are keyed by string, each key holding a list of strings, the same shape
        /// SetTableFieldProperty takes.
        /// </summary>
        public abstract Dictionary<string, List<string>> GetTableFieldValues(string name);

        public abstract string GetWorkflowJson();

        public abstract void MergePages();

        /// <summary>
        /// GetPage, InsertPage, MovePage, RemovePage and ReplacePage all address pages by int
        /// index.
        /// </summary>
        public abstract void MovePage(int index, int newIndex);

        public abstract void RemovePage(int index);

        public abstract void ReplacePage(int index, string path);

        public abstract void SaveProcessJson(string processJson);

        public abstract void SaveProperty(string propertyJson);

        public abstract void SetCurrentNodeByNodeName(string name);

        public abstract void SetMultiValueProperty(string name, IEnumerable<string> values);

        public abstract void SetSingleProperty(string name, string value);

        public abstract void SetStatus(ProcessStatus status);

        public abstract void SetTableFieldProperty(string name, Dictionary<string, List<string>> tableValues);
    }
}
