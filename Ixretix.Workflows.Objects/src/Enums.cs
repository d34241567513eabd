namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// Kind of a custom node: how it is started and how many edges it leaves by.
    /// </summary>
    public enum NodeType
    {
        Initiator,
        FolderCapture,
        Import,
        Multi,
        Multicast,
        CustomAssembly
    }

    /// <summary>
    /// Kind of a workflow (Workflow.Type).
    /// </summary>
    public enum TaskType
    {
        Action = 0,
        Capture = 1
    }

    /// <summary>
    /// Field source numbers under the field-logic names (see Property.PropertySourceType).
    /// </summary>
    public class FieldSource
    {
        public const int AdminField = Properties.Property.PropertySourceType.Field;
    }

    /// <summary>
    /// Which of a capture field's formats to read.
    /// </summary>
    public enum ServerFormat
    {
        Primary = 1,
        Secondary = 2
    }
}
