/*
 * Turns a workflow node into its matching Init node type by a JSON round trip. The node is
 * serialized, then deserialized as the Init type chosen by its runtime type. Values whose JSON
 * names match carry over, so the caller gets a new object and the input node is left as it was.
 * The five input initiator kinds all map to one shared type, and any other type throws.
 */
using Ixretix.Workflows.ProcessEngine;
using System;
using Ixretix.Workflows.Objects.Nodes;
using Newtonsoft.Json;
using Ixretix.Workflows.Objects.Graph;


namespace Ixretix.Workflows.Engine.Processors
{
    public static class NodeExecute
    {
        public static WorkflowNode OverrideExecute(WorkflowNode workflowNode)
        {
            // SerializeObject writes the properties of the node's runtime type, not only those
            // declared on WorkflowNode, so subtype settings reach the target type.
            string json = JsonConvert.SerializeObject(workflowNode);
            
            // Type patterns are tested from top to bottom, so a node class that derives from
            // another listed class takes whichever case comes first; place new cases with that in
            // mind.
            switch (workflowNode)
            {
                case Initiator node:
                    // Any property on the Init type with no matching JSON name keeps its default
                    // value.
                    return JsonConvert.DeserializeObject<InitInitiator>(json);
                case Conditional node:
                    return JsonConvert.DeserializeObject<InitConditional>(json);
                case Queue node:
                    return JsonConvert.DeserializeObject<InitQueue>(json);
                case Email node:
                    return JsonConvert.DeserializeObject<InitEmail>(json);
                case Move node:
                    return JsonConvert.DeserializeObject<InitMove>(json);
                case SetField node:
                    return JsonConvert.DeserializeObject<InitSetField>(json);
                case SetProcessField node:
                    return JsonConvert.DeserializeObject<InitSetProcessField>(json);
                case QueueAction node:
                    return JsonConvert.DeserializeObject<InitQueueAction>(json);
                case Wait node:
                    return JsonConvert.DeserializeObject<InitWait>(json);
                case End node:
                    return JsonConvert.DeserializeObject<InitEnd>(json);
                case CallAssembly node:
                    return JsonConvert.DeserializeObject<InitCallAssembly>(json);
                case ExportData node:
                    return JsonConvert.DeserializeObject<InitExportData>(json);
                case ReleaseToInbox node:
                    return JsonConvert.DeserializeObject<InitReleaseToInbox>(json);
                case ReleaseToArchive node:
                    return JsonConvert.DeserializeObject<InitReleaseToArchive>(json);
                case ReleaseToFile node:
                    return JsonConvert.DeserializeObject<InitReleaseToFile>(json);
                case Conversion node:
                    return JsonConvert.DeserializeObject<InitConversion>(json);
                case DeletePages node:
                    return JsonConvert.DeserializeObject<InitDeletePages>(json);
                case DataExtraction node:
                    return JsonConvert.DeserializeObject<InitDataExtraction>(json);
                case TemplateOCR node:
                    return JsonConvert.DeserializeObject<InitTemplateOCR>(json);
                case DXC node:
                    return JsonConvert.DeserializeObject<InitDXC>(json);
                case ImageCleanUp node:
                    return JsonConvert.DeserializeObject<InitImageCleanUp>(json);
                case Objects.Nodes.Validation node:
                    return JsonConvert.DeserializeObject<InitValidation>(json);
                case Separation node:
                    return JsonConvert.DeserializeObject<InitSeparation>(json);
                // File, email, data, GlobalForms and Formio input initiators share one Init type,
                // so members only they define are ignored unless InitBaseInputInitiator also has
                // them.
                case FileInputInitiator node:
                    return JsonConvert.DeserializeObject<InitBaseInputInitiator>(json);
                case EmailInputInitiator node:
                    return JsonConvert.DeserializeObject<InitBaseInputInitiator>(json);
                case DataInputInitiator node:
                    return JsonConvert.DeserializeObject<InitBaseInputInitiator>(json);
                case GlobalFormsInputInitiator node:
                    return JsonConvert.DeserializeObject<InitBaseInputInitiator>(json);
                case FormioInputInitiator node:
                    return JsonConvert.DeserializeObject<InitBaseInputInitiator>(json);
                case CustomAssembly node:
                    return JsonConvert.DeserializeObject<InitCustomAssembly>(json);
                // A null node also lands here, since type patterns never match null; a node type
                // with no case above fails here at run time.
                default:
                    throw new Exception("Unknown Node Type");
            }
        }
    }
}
