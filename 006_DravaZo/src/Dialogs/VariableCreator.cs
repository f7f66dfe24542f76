/*
 * A serializable record of one variable a setting provides: its name, its sample value, whether
 * that sample is also its default, and its type. The three-argument constructor sets the type to
 * VariableTypes.Workflow.
 */
using DravaZo.Functions.Settings;
using System;

namespace DravaZo.Dialogs
{
    /// <summary>
    /// A variable that a setting makes available to the workflow, with a sample value for the designer.
    /// </summary>
    [Serializable]
    public class VariableCreator : IVariableCreator
    {
        public VariableCreator()
        {
        }

        public VariableCreator(string variableName, string sampleVariableValue, bool sampleValueIsDefaultValue)
            : this(variableName, sampleVariableValue, sampleValueIsDefaultValue, VariableTypes.Workflow)
        {
        }

        public VariableCreator(string variableName, string sampleVariableValue, bool sampleValueIsDefaultValue, VariableTypes variableType)
        {
            VariableName = variableName;
            SampleVariableValue = sampleVariableValue;
            SampleValueIsDefaultValue = sampleValueIsDefaultValue;
            VariableType = variableType;
        }

        public string VariableName { get; set; }

        public string SampleVariableValue { get; set; }

        public bool SampleValueIsDefaultValue { get; set; }

        public VariableTypes VariableType { get; set; }

        public IVariableCreator Clone()
        {
            // MemberwiseClone copies each field; all are strings, a bool and an enum, so the clone
            // shares no mutable state with the original.
            return (IVariableCreator)MemberwiseClone();
        }
    }
}
