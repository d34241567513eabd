using System.Collections.Generic;
using System.ServiceModel;


namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// Interface defining the service contract
    /// </summary>
    [ServiceContract]
    public interface ICTSDirectConnectWCFService
    {
        /// <summary>
        /// Run Import for a single workflow on the polling schedule
        /// </summary>
        /// <param name="workflowId"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ServiceFault))]
        string RunWorkflowImport(string workflowId, bool runImmediately = false);
        /// <summary>
        /// Run Import for all workflows using the WELVANIX DirectConnect Connector
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ServiceFault))]
        string RunAllWorkflows();

        /// <summary>
        /// Update a Workflow with a new source path and restart the polling timer
        /// </summary>
        /// <param name="workflowId"></param>
        /// <param name="sourcePath"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ServiceFault))]
        string UpdateSourcePathAndUpdateTimer(string workflowId, string sourcePath);

        /// <summary>
        /// Update the workflow polling list
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ServiceFault))]
        string UpdateWorkflows();

        /// <summary>
        /// Get a List of the Workflows using the WELVANIX DirectConnect Connector
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        List<UtilityWorkflow> GetUtilityWorkflows();

        [OperationContract]
        string GetUtilityWorkflowsJsonString();

        [OperationContract]
        string UpdateServiceSettings(ServiceSettings serviceSettings);

        [OperationContract]
        [FaultContract(typeof(ServiceFault))]
        bool Ping();
    }
}
