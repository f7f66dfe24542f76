namespace DravaZo.Workflow.Anon
{
    /// <summary>
    /// The options to replace the personal identifiable information with
    /// </summary>
    public enum ReplacementType
    {
        /// <summary>
        /// Replace the information with a value from a Data Table
        /// </summary>
        DataTableData,
        /// <summary>
        /// Replace the information with a templated value
        /// </summary>
        VariableTemplate,
        /// <summary>
        /// Replace the information with a string of X's
        /// </summary>
        XXXXXXXX
    }
}
