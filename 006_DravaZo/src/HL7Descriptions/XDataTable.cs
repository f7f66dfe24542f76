using System.Collections.Generic;

namespace DravaZo.HL7Descriptions
{
    /// <summary>An HL7 table: its coded values, keyed by value.</summary>
    public class XDataTable
    {
        public string Name { get; set; }
        public Dictionary<string, XDataTableItem> Items { get; } = new Dictionary<string, XDataTableItem>();
    }

    public class XDataTableItem
    {
        public string Value { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return Value + " - " + Description;
        }
    }

    /// <summary>The HL7 tables of one version, keyed by the four-digit table number; an unknown table gives null.</summary>
    public class XDataTables : Dictionary<string, XDataTable>
    {
        public new XDataTable this[string tableId]
        {
            get { return TryGetValue(NormaliseId(tableId), out var table) ? table : null; }
            set { base[NormaliseId(tableId)] = value; }
        }

        /// <summary>HL70003, 0003 and 3 all name table 0003.</summary>
        public static string NormaliseId(string tableId)
        {
            tableId = (tableId ?? "").Trim();
            if (tableId.StartsWith("HL7", System.StringComparison.OrdinalIgnoreCase))
                tableId = tableId.Substring(3).Trim();
            return int.TryParse(tableId, out int number) ? number.ToString("0000") : tableId;
        }
    }
}
