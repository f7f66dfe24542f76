/*
 * Declares what a workflow instance exposes: message and notification creation, string variables,
 * lookup tables, data table access and its activity instances. IXmlMessage extends IMessage with
 * path-based reads and a root node that can be set and reset, and it is disposable.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations.MessageTypeOptions;
using System;
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public interface IWorkflowInstance
    {

        IMessage CreateMessage(MessageTypes messageType, string text);
        IMessage CreateMessage(MessageTypes messageType, string text, IMessageTypeOptions options);
        void CreateNotification(string text);
        void CreateNotification(string text, string uniquenessCode);
        void CreateNotification(string text, bool critical, string uniquenessCode);

        /// <summary>
        /// Activity instances are fetched by a setting Guid, not by their position in Activities.
        /// </summary>
        IActivityInstance GetActivityInstance(Guid settingId);

        string GetVariable(string variableName);
        void SetVariable(string variableName, string value);

        string LookupValue(string lookupTableName, string from);

        string DataTableGetValue(string dataTableName, string fieldName);
        /// <summary>
        /// Overload without a field name, beside the field-specific one above.
        /// </summary>
        string DataTableGetValue(string dataTableName);
        void DataTableMoveToRow(string dataTableName, string key);
        string DataTableGetRandomValue(string dataTableName);
        void DataTableMoveToNextRow(string dataTableName);
        void DataTableMoveToRandomRow(string dataTableName);
        List<string> DataTableGetFieldNames(string dataTableName);
        int DataTableGetRowCount(string dataTableName);
        bool DataTableContainsRow(string dataTableName, string key);

        List<IActivityInstance> Activities { get; set; }
        /// <summary>
        /// InstanceId is an int with a setter, while Id is a read-only Guid, so an instance carries
        /// two separate identifiers.
        /// </summary>
        int InstanceId { get; set; }
        Guid Id { get; }
        IActivityInstance CurrentActivityInstance { get; }
        IActivityInstance ReceivingActivityInstance { get; }
    }

    /// <summary>
    /// As an IDisposable, an XML message should be disposed by whoever finishes using it.
    /// </summary>
    public interface IXmlMessage : IMessage, IDisposable
    {
        string GetStructureAtPath(string path);
        List<string> GetChildStructuresAtPath(string path);
        List<string> GetChildValuesAtPath(string path);
        void SetRootNode(string path);
        void ResetRootNode();
    }
}
