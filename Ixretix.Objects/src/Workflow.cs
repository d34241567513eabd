namespace Ixretix.Objects
{
    /// <summary>
    /// A document workflow of an archive (a row of the SQL workflow tables).
    /// </summary>
    public class Workflow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A criterion a document must meet for a workflow to apply.
    /// </summary>
    public class WorkflowCriteria
    {
        public int Id { get; set; }
        public int FieldID { get; set; }
        public int DataType { get; set; }
        public int Operator { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A checkpoint of a workflow: a field compared against a value or another archive.
    /// </summary>
    public class WorkflowCheckpoint
    {
        public int Id { get; set; }
        public int CheckID { get; set; }
        public int FieldID { get; set; }
        public int DataType { get; set; }
        public int CheckArchiveID { get; set; }
        public int Operator { get; set; }
        public bool Linked { get; set; }
        public string Value { get; set; }
    }
}
