/*
 * Declares operations on named data tables: reading a field, key or random value, counting rows,
 * checking for a key and moving to the next or a random row. Each member takes the table name as
 * its first argument.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations.CodeTemplates
{
    public interface IDataTableProxy
    {
        bool ContainsRow(string dataTableName, string key);
        List<string> GetFieldNames(string dataTableName);
        string GetKeyValue(string dataTableName);
        string GetRandomValue(string dataTableName);
        int GetRowCount(string dataTableName);
        string GetValue(string dataTableName, string fieldName);
        void MoveToNextRow(string dataTableName);
        void MoveToRandomRow(string dataTableName);
    }
}
