using System;
using System.Collections.Generic;
using Ixretix.OCR.Zonal;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// What a node gets when it runs: the process, the engine it runs on, the OCR engine and
    /// templates, the workflow, and the operations to run once the step is done.
    /// </summary>
    public class ProcessContainer
    {
        /// <summary>
        /// A container for the process alone.
        /// </summary>
        public ProcessContainer(Process process)
        {
            Process = process;
            Templates = new List<string>();
            PostOperations = new List<Action<PostOperation>>();
        }

        /// <summary>
        /// A container for the process on the given engine, with its OCR engine.
        /// </summary>
        public ProcessContainer(Process process, KeyValuePair<int, AbbyyLoader> ocrLoader, string serviceName, int uid) : this(process)
        {
            OCRLoader = ocrLoader;
            ServiceName = serviceName;
            UID = uid;
        }

        /// <summary>
        /// A container for the process on the given engine and portal, with its OCR engine.
        /// </summary>
        public ProcessContainer(Process process, KeyValuePair<int, AbbyyLoader> ocrLoader, string serviceName, int uid, int gsPortalId) : this(process, ocrLoader, serviceName, uid)
        {
            GSPortalID = gsPortalId;
        }

        public Process Process { get; set; }
        /// <summary>
        /// Portal the process's workflow belongs to.
        /// </summary>
        public int GSPortalID { get; set; }
        public string ServiceName { get; set; }
        /// <summary>
        /// Machine identity of the engine.
        /// </summary>
        public int UID { get; set; }
        /// <summary>
        /// The OCR engine lent to this run, by its slot number.
        /// </summary>
        public KeyValuePair<int, AbbyyLoader> OCRLoader { get; set; }
        /// <summary>
        /// IDs of the OCR templates (a "g-" prefix marks a template group).
        /// </summary>
        public List<string> Templates { get; set; }
        public Workflow Workflow { get; set; }
        /// <summary>
        /// Operations the engine runs once the step has finished.
        /// </summary>
        public List<Action<PostOperation>> PostOperations { get; set; }
    }
}
