/*
 * Builds the column clause and the parameter list for a session-header table of nine TEXT columns,
 * from a name-to-type dictionary filled in the constructor. Both methods enumerate the same
 * dictionary, so the column names and the "@" placeholders come out in the same order.
 */
using System.Collections.Generic;
using System.Data.SQLite;

namespace StartlePPI.Classes
{
    class HeadersDb
    {
        Dictionary<string, string> dbFields = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each header column name must be unique.
        /// </summary>
        public HeadersDb()
        {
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

        /// <summary>
        /// Builds the same shape as ExperimentDb's version, such as "(ExperimentName TEXT,Notes
        /// TEXT,...)", trimming the last comma.
        /// </summary>
        public string CreateTableFields()
        {
            string _result = "(";
            foreach (KeyValuePair<string, string> _item in dbFields)
            {
                _result += _item.Key + " " + _item.Value + ",";
            }

            _result = _result.Remove(_result.Length - 1);

            _result += ")";

            return _result;
        }

        public string InsertTableFields()
        {
            string _result = "(";
            foreach (KeyValuePair<string, string> _item in dbFields)
            {
                _result += "@" + _item.Key + ",";
            }

            _result = _result.Remove(_result.Length - 1);

            _result += ")";

            return _result;
        }

    }

}
