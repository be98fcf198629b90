/*
 * Defines the nine columns of a headers table, all typed TEXT. It builds the same two SQL
 * fragments as ExperimentDb: a "(Name TEXT,...)" column list and a "(@Name,...)" parameter list,
 * both taken from one dictionary enumerated twice while unchanged.
 */
using System.Collections.Generic;

namespace StartlePPI.Classes
{
    internal class HeadersDb
    {
        private readonly Dictionary<string, string> dbFields = new Dictionary<string, string>();

        public HeadersDb()
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so each column name may
            // appear only once.
            dbFields.Add("ExperimentName", "TEXT");
            dbFields.Add("Notes", "TEXT");
            dbFields.Add("Protocol", "TEXT");
            dbFields.Add("Script", "TEXT");
            dbFields.Add("StartDateTime", "TEXT");
            dbFields.Add("Treatment", "TEXT");
            dbFields.Add("Stage", "TEXT");
            dbFields.Add("Trial", "TEXT");
            dbFields.Add("Result", "TEXT");
        }

        public string CreateTableFields()
        {
            string TableFields = "(";
            foreach (KeyValuePair<string, string> item in dbFields)
            {
                TableFields = string.Concat(new string[] { TableFields, item.Key, " ", item.Value, "," });
            }
            // Remove(index) cuts everything from the last character on, which is the trailing
            // comma.
            TableFields = TableFields.Remove(TableFields.Length - 1);
            TableFields += ")";

            return TableFields;
        }

        public string InsertTableFields()
        {
            string TableFields = "(";
            foreach (KeyValuePair<string, string> item in dbFields)
            {
                TableFields = TableFields + "@" + item.Key + ",";
            }
            TableFields = TableFields.Remove(TableFields.Length - 1);
            TableFields += ")";

            return TableFields;
        }
    }
}
