/*
 * Builds the fixed list of trial-result columns that a SQLite results table is created and filled
 * from. Each column carries a SQL type, two flags and two positions: its ordinal in the table and
 * its column in a data grid. The constructor fills the list once. CreateTableFields,
 * InsertColumnsAndValues and InsertTableFields then walk it in that same order, turning it into
 * the column-definition clause of a CREATE TABLE, a named INSERT clause and a positional parameter
 * list. Because all three read the one list, the table's column order and the insert parameters
 * stay aligned as long as the list is not reordered between calls.
 */
using System.Collections.Generic;
using System.Text;

namespace StartlePPI.Classes
{
    internal class ExperimentDb
    {
        /// <summary>
        /// Returns the live list, not a copy, so adding, removing or reordering entries through it
        /// changes every string the builder methods produce afterwards.
        /// </summary>
        public List<ColumnsProperties> DbFields => dbFields;
        /// <summary>
        /// Default database file name, given as a relative path; it is a public field, so callers
        /// can point it at another file before use.
        /// </summary>
        public string DbName = "db.sqlite";
        /// <summary>
        /// Neither this name nor TAREVOUTDC_COLUMN is among the entries the constructor adds, so
        /// none of the generated CREATE or INSERT strings contains them.
        /// </summary>
        public const string RAWDATADC_COLUMN = "RawDataDC";
        public const string TAREVOUTDC_COLUMN = "TareVoutDC";
        /// <summary>
        /// Table ordinals of the first two columns, Number and Cubicle.
        /// </summary>
        public const int DB_NUMBER_INDEX = 0;
        public const int DB_NUMCUBICLE_INDEX = 1;
        /// <summary>
        /// Table ordinals of RawData and StartleData; the constructor also uses them as the grid
        /// positions of PulseSoundIntensity and PulseSoundFrequency, so changing either value moves
        /// those two grid positions as well.
        /// </summary>
        public const int DB_RAWDATA_INDEX = 49;
        public const int DB_STARTLEDATA_INDEX = 50;
        /// <summary>
        /// The constructor uses these as both the table ordinal and the grid position of CAL_GRAM
        /// and TotalWeight, so changing one moves both indices of that column.
        /// </summary>
        public const int GRID_RAWDATA_INDEX = 60;
        public const int GRID_STARTLEDATA_INDEX = 61;
        /// <summary>
        /// Backing store; each entry's position in this list sets the order its column appears in
        /// the generated SQL.
        /// </summary>
        List<ColumnsProperties> dbFields = new List<ColumnsProperties>();

        /// <summary>
        /// Registers 62 columns. Entries are added in DbColumnIndex order 0 to 61, so each entry's
        /// list position equals its DbColumnIndex, and a table built from CreateTableFields has
        /// each column at that ordinal. Inserting or moving an entry shifts every later ordinal,
        /// including the constants above. DataGridColumnIndex does not follow that order: Detection
        /// is table column 14 but grid column 16, because AnimalWeight, added near the end as table
        /// column 51, takes grid column 15.
        /// </summary>
        public ExperimentDb()
        {
            this.dbFields.Clear();
            // The types are SQLite declared types, which SQLite maps by affinity: INT gets
            // INTEGER, DOUBLE and REAL get REAL, TEXT stays TEXT and BOOLEAN gets NUMERIC. No
            // method in this class reads Required or Selected.
            dbFields.Add(new ColumnsProperties { ColumnName = "Number", ColumnType = "INT", Required = true, Selected = true, DbColumnIndex = DB_NUMBER_INDEX, DataGridColumnIndex = 1 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Cubicle", ColumnType = "INT", Required = true, Selected = true, DbColumnIndex = DB_NUMCUBICLE_INDEX, DataGridColumnIndex = 2 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Timer", ColumnType = "DOUBLE", Required = true, Selected = true, DbColumnIndex = 2, DataGridColumnIndex = 3 });
            dbFields.Add(new ColumnsProperties { ColumnName = "StepName", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = 3, DataGridColumnIndex = 4 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Stimulus", ColumnType = "TEXT", Required = true, Selected = true, DbColumnIndex = 4, DataGridColumnIndex = 5 });
            dbFields.Add(new ColumnsProperties { ColumnName = "SessionId", ColumnType = "TEXT", Required = true, Selected = true, DbColumnIndex = 5, DataGridColumnIndex = 6 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ProtocolName", ColumnType = "TEXT", Required = true, Selected = true, DbColumnIndex = 6, DataGridColumnIndex = 7 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ExperimentName", ColumnType = "TEXT", Required = true, Selected = true, DbColumnIndex = 7, DataGridColumnIndex = 8 });
            dbFields.Add(new ColumnsProperties { ColumnName = "TreatmentId", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = 8, DataGridColumnIndex = 9 });
            dbFields.Add(new ColumnsProperties { ColumnName = "StageId", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = 9, DataGridColumnIndex = 10 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Trial", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 10, DataGridColumnIndex = 11 });
            dbFields.Add(new ColumnsProperties { ColumnName = "AnimalId", ColumnType = "TEXT", Required = true, Selected = true, DbColumnIndex = 11, DataGridColumnIndex = 12 });
            dbFields.Add(new ColumnsProperties { ColumnName = "AnimalGender", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = 12, DataGridColumnIndex = 13 });
            dbFields.Add(new ColumnsProperties { ColumnName = "AnimalColor", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = 13, DataGridColumnIndex = 14 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Detection", ColumnType = "BOOLEAN", Required = true, Selected = true, DbColumnIndex = 14, DataGridColumnIndex = 16 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Amplitude", ColumnType = "DOUBLE", Required = true, Selected = true, DbColumnIndex = 15, DataGridColumnIndex = 17 });
            dbFields.Add(new ColumnsProperties { ColumnName = "StartlePercent", ColumnType = "DOUBLE", Required = true, Selected = true, DbColumnIndex = 16, DataGridColumnIndex = 18 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Duration", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 17, DataGridColumnIndex = 19 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Latency", ColumnType = "DOUBLE", Required = true, Selected = true, DbColumnIndex = 18, DataGridColumnIndex = 20 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvFanActive", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 19, DataGridColumnIndex = 21 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvIRLightActive", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 20, DataGridColumnIndex = 22 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvIRLightIntensity", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 21, DataGridColumnIndex = 23 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvVisLightActive", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 22, DataGridColumnIndex = 24 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvVisLightIntensity", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 23, DataGridColumnIndex = 25 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvWhiteNoiseActive", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 24, DataGridColumnIndex = 26 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvWNIntensity", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 25, DataGridColumnIndex = 27 });
            dbFields.Add(new ColumnsProperties { ColumnName = "EnvAuxActive", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 26, DataGridColumnIndex = 28 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PreRecording", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 27, DataGridColumnIndex = 29 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseDuration", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 28, DataGridColumnIndex = 32 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseWN", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 29, DataGridColumnIndex = 33 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseSound", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 30, DataGridColumnIndex = 34 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseLight", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 31, DataGridColumnIndex = 35 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseAirPuff", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 32, DataGridColumnIndex = 36 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseOut1", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 33, DataGridColumnIndex = 37 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseWNIntensity", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 34, DataGridColumnIndex = 38 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseSoundIntensity", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 35, DataGridColumnIndex = 39 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PrePulseSoundFrequency", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 36, DataGridColumnIndex = 40 });
            dbFields.Add(new ColumnsProperties { ColumnName = "IPI", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 37, DataGridColumnIndex = 41 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseDuration", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 38, DataGridColumnIndex = 42 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseWN", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 39, DataGridColumnIndex = 43 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseSound", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 40, DataGridColumnIndex = 44 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseLight", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 41, DataGridColumnIndex = 45 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseAirPuff", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 42, DataGridColumnIndex = 46 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseOut1", ColumnType = "BOOLEAN", Required = false, Selected = false, DbColumnIndex = 43, DataGridColumnIndex = 47 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseWNIntensity", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 44, DataGridColumnIndex = 48 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseSoundIntensity", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 45, DataGridColumnIndex = DB_RAWDATA_INDEX });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseSoundFrequency", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 46, DataGridColumnIndex = DB_STARTLEDATA_INDEX });
            dbFields.Add(new ColumnsProperties { ColumnName = "Thr_down", ColumnType = "REAL", Required = false, Selected = false, DbColumnIndex = 47, DataGridColumnIndex = 58 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Thr_up", ColumnType = "REAL", Required = false, Selected = false, DbColumnIndex = 48, DataGridColumnIndex = 59 });
            dbFields.Add(new ColumnsProperties { ColumnName = "RawData", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = DB_RAWDATA_INDEX, DataGridColumnIndex = 53 });
            dbFields.Add(new ColumnsProperties { ColumnName = "StartleData", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = DB_STARTLEDATA_INDEX, DataGridColumnIndex = 54 });
            dbFields.Add(new ColumnsProperties { ColumnName = "AnimalWeight", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 51, DataGridColumnIndex = 15 });
            // Enabled is the only entry that is Selected without being Required, and it takes grid
            // column 0, ahead of Number at 1.
            dbFields.Add(new ColumnsProperties { ColumnName = "Enabled", ColumnType = "BOOLEAN", Required = false, Selected = true, DbColumnIndex = 52, DataGridColumnIndex = 0 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PeakToPeak", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 53, DataGridColumnIndex = 30 });
            dbFields.Add(new ColumnsProperties { ColumnName = "DetectionTimeout", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 54, DataGridColumnIndex = 31 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ScaleGain", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 55, DataGridColumnIndex = 55 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ScaleOffset", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 56, DataGridColumnIndex = 56 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ADCResolution", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 57, DataGridColumnIndex = 57 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ScaleInputOffset", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 58, DataGridColumnIndex = 51 });
            dbFields.Add(new ColumnsProperties { ColumnName = "StepPerGramDC", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 59, DataGridColumnIndex = 52 });
            dbFields.Add(new ColumnsProperties { ColumnName = "CAL_GRAM", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = GRID_RAWDATA_INDEX, DataGridColumnIndex = GRID_RAWDATA_INDEX });
            dbFields.Add(new ColumnsProperties { ColumnName = "TotalWeight", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = GRID_STARTLEDATA_INDEX, DataGridColumnIndex = GRID_STARTLEDATA_INDEX });
        }

        /// <summary>
        /// Produces the parenthesised column-definition clause, such as "(Number INT,Cubicle
        /// INT,Timer DOUBLE,...,TotalWeight INT)", by writing "name type," for each entry and then
        /// dropping the last character. Dropping that trailing comma assumes at least one entry;
        /// with an empty list it would remove the opening parenthesis instead and return ")". Names
        /// are appended unquoted, so they must stay valid bare SQLite identifiers.
        /// </summary>
        public string CreateTableFields()
        {
            var sb = new StringBuilder();
            sb.Append("(");
            foreach (var item in dbFields)
            {
                sb.Append(item.ColumnName);
                sb.Append(" ");
                sb.Append(item.ColumnType);
                sb.Append(",");
            }

            // Removes the comma left after the last column.
            sb = sb.Remove(sb.Length - 1, 1);

            sb.Append(")");

            return sb.ToString();
        }

        public string InsertColumnsAndValues()
        {
            var first = new StringBuilder();
            var second = new StringBuilder();
            foreach (var item in this.dbFields)
            {
                // The comma goes before every item except the first, which is detected by the
                // column builder still being empty. Both builders get the comma together, so the
                // two lists keep the same count. An empty list yields "() VALUES ()".
                if (first.Length > 0)
                {
                    first.Append(",");
                    second.Append(",");
                }
                first.Append(item.ColumnName);
                second.Append("@");
                second.Append(item.ColumnName);
            }

            return $"({first.ToString()}) VALUES ({second.ToString()})";
        }

        public string InsertTableFields()
        {
            var sb = new StringBuilder();
            sb.Append("(");
            foreach (var item in dbFields)
            {
                sb.Append("@");
                sb.Append(item.ColumnName);
                sb.Append(",");
            }

            sb = sb.Remove(sb.Length - 1, 1);

            sb.Append(")");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Describes one result column. ColumnName is both the SQL column name and, prefixed with "@",
    /// the parameter name; ColumnType is the declared SQL type; DbColumnIndex is the table ordinal
    /// and DataGridColumnIndex the grid position.
    /// </summary>
    public class ColumnsProperties
    {
        public string ColumnName { get; set; }
        public string ColumnType { get; set; }
        public bool Required { get; set; }
        public bool Selected { get; set; }
        public int DbColumnIndex { get; set; }
        public int DataGridColumnIndex { get; set; }
    }
}
