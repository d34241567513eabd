/*
 * Abstract contract, marshalled by reference through RemoteObject, for host services. It covers
 * identifiers and the node directory, and creating, finding and deleting processes. It also reads
 * engine config settings and workflow JSON, and inserts or updates processes from JSON together
 * with a cache directory.
 */
using System;
using System.Collections.Generic;

namespace Ixretix.CustomNode.Helpers
{
    public abstract class BaseHelper : RemoteObject
    {
        public abstract int GsPortalId { get; }

        public abstract int DatabaseId { get; }

        public abstract string NodeDirectory { get; }

        public abstract string ServiceName { get; }

        public abstract string Uid { get; }

        /// <summary>
        /// The ByWorkflowName overloads take a workflow name besides the path; the others take only
        /// a path and optionally a start node.
        /// </summary>
        public abstract ProcessHelper CreateProcess(string path);

        public abstract ProcessHelper CreateProcess(string path, string startNode);

        public abstract ProcessHelper CreateProcessByWorkflowName(string path, string workflowName);

        public abstract ProcessHelper CreateProcessByWorkflowName(string path, string workflowName, string startNode);

        public abstract void DeleteProcessById(int id);

        public abstract string GetEngineConfigSetting(string key);

        public abstract Tuple<string, string> GetStoredAdmin();

        /// <summary>
        /// Looks up processes by one property, comparing its value with the given comparator.
        /// </summary>
        public abstract List<ProcessHelper> GetProcessHelpersByProperty(string propertyName, string propertyValue, PropertyComparator condition);

        public abstract ProcessHelper GetProcessHelperById(int id);

        public abstract string GetWorkflowJson();

        public abstract int InsertProcessJson(string processJson, string cacheDirectory);

        public abstract void UpdateProcessByJson(string processJson, string cacheDirectory);

        public abstract Tuple<string, string, string, string> GetIxretixApiPortalInformation(int portalId);
	}
}
