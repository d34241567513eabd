using Newtonsoft.Json;
using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Class that provides access to methods that interact with the database.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Readonly, so a Database stays bound to the helper it was created with.
        /// </summary>
        private readonly BaseHelper Helper;

        internal Database(BaseHelper helper)
        {
            Helper = helper;
        }

        /// <summary>
        /// Gets the Process corresponding to the specified id in the database.
        /// </summary>
        /// <param name="id">The unique identity of the process in the database.</param>
        /// <returns>The Process that corresponds to the given id.</returns>
        public Process GetProcessById(int id)
        {
            ProcessHelper processHelper = Helper.GetProcessHelperById(id);
            // The concrete wrapper type follows the stored process type, so callers can test for
            // ActionProcess or CaptureProcess.
            if (processHelper.ProcessType == ProcessType.GlobalAction) return new ActionProcess(processHelper);
            else return new CaptureProcess(processHelper);
        }

        /// <summary>
        /// Gets the Processes corresponding to the specified predicates.
        /// </summary>
        /// <param name="propertyName">The name of the property name to query.</param>
        /// <param name="propertyValue">The value of the specified property to query.</param>
        /// <param name="condition">The <c>PropertyComparator</c> that determines how to compare the propertyValue to database values.</param>
        /// <returns>List of Processes that match specified predicates.</returns>
        public List<Process> GetProcessesByProperty(string propertyName, string propertyValue, PropertyComparator condition)
        {
            // An empty result gives an empty list; each entry is wrapped the same way as in
            // GetProcessById.
            List<ProcessHelper> processHelpers = Helper.GetProcessHelpersByProperty(propertyName, propertyValue, condition);
            List<Process> toReturn = new List<Process>();
            foreach (var processHelper in processHelpers)
            {
                if(processHelper.ProcessType == ProcessType.GlobalAction) toReturn.Add(new ActionProcess(processHelper));
                else toReturn.Add(new CaptureProcess(processHelper));
            }
            return toReturn;
        }

        /// <summary>
        /// Inserts the given Process in the processes table of the database.
        /// </summary>
        /// <param name="process">The Process to be inserted.</param>
        /// <returns>An <c>int</c> representing the Id of the inserted Process.</returns>
        public int InsertProcess(Process process)
            => Helper.InsertProcessJson(JsonConvert.SerializeObject(process.GetProcessDynamic()), process.Helper.CacheDirectory); 

        /// <summary>
        /// Updates the given Process in the processes table of the database.
        /// </summary>
        /// <param name="process">The Process to be updated.</param>
        public void UpdateProcess(Process process)
            => Helper.UpdateProcessByJson(JsonConvert.SerializeObject(process.GetProcessDynamic()), process.Helper.CacheDirectory);

        /// <summary>
        /// Deletes the Process in the process table of the database that corresponds to the given id.
        /// </summary>
        /// <param name="id">The id of the process to be deleted.</param>
        public void DeleteProcessById(int id) => Helper.DeleteProcessById(id);
    }
}
