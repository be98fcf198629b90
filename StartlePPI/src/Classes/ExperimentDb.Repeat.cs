/*
 * Describes the experiment results table as an ordered list of column descriptors and turns that
 * list into SQL text fragments. The constructor fills the list with 58 entries. CreateTableFields
 * then emits a parenthesised name-and-type list for a table definition, and InsertTableFields
 * emits a matching list of @-prefixed parameter names. Both walk the same list in the same order,
 * so the Nth column of the created table lines up with the Nth parameter, and each entry's
 * DbColumnIndex equals its position in the list. Each entry also records a DataGridColumnIndex,
 * which follows a different order.
 */
using System.Collections.Generic;
using System.Text;

namespace StartlePPI.Classes
{
    internal class ExperimentDb
    {
        /// <summary>
        /// These are positions of specific columns in the table order built below. The DB_ values
        /// match the DbColumnIndex of Number, Cubicle, RawData and StartleData, which are the
        /// first, second, 50th and 51st entries of dbFields.
        /// </summary>
        public const int DB_NUMBER_INDEX = 0;
        public const int DB_NUMCUBICLE_INDEX = 1;
        public const int DB_RAWDATA_INDEX = 49;
        public const int DB_STARTLEDATA_INDEX = 50;
        /// <summary>
        /// Within this file these two values serve as both DbColumnIndex and DataGridColumnIndex of
        /// ScaleOffset (56) and ADCResolution (57). RawData and StartleData themselves get grid
        /// indices 53 and 54.
        /// </summary>
        public const int GRID_RAWDATA_INDEX = 56;
        public const int GRID_STARTLEDATA_INDEX = 57;

        /// <summary>
        /// Public mutable field with default "db.sqlite"; any code holding the instance can change
        /// it.
        /// </summary>
        public string DbName = "db.sqlite";

        /// <summary>
        /// The order of this list defines column order in both generated SQL fragments. readonly
        /// only fixes the reference; the list contents stay mutable.
        /// </summary>
        private readonly List<ColumnsProperties> dbFields = new List<ColumnsProperties>();

        /// <summary>
        /// Returns the live list, not a copy. Callers that add, remove or reorder entries change
        /// what CreateTableFields and InsertTableFields produce and can break the rule that
        /// DbColumnIndex equals list position.
        /// </summary>
        public List<ColumnsProperties> DbFields
        {
            get { return dbFields; }
        }

        /// <summary>
        /// Adds the 58 descriptors in table order, with DbColumnIndex running 0 to 57 in step with
        /// list position. Twelve entries are Required, and each of them is also Selected; Enabled
        /// is the only entry that is Selected without being Required.
        /// </summary>
        public ExperimentDb()
        {
            dbFields.Clear();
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
            // The grid index jumps from 14 to 16 here. Index 15 belongs to AnimalWeight, which is
            // added later in the list, so grid order is not list order.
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
            // Grid indices 30 and 31 are skipped here; they are assigned to PeakToPeak and
            // DetectionTimeout near the end of the list.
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
            // DataGridColumnIndex takes the values of DB_RAWDATA_INDEX and DB_STARTLEDATA_INDEX,
            // giving grid positions 49 and 50 for these two sound columns.
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseSoundIntensity", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 45, DataGridColumnIndex = DB_RAWDATA_INDEX });
            dbFields.Add(new ColumnsProperties { ColumnName = "PulseSoundFrequency", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 46, DataGridColumnIndex = DB_STARTLEDATA_INDEX });
            // These are REAL columns, matched by float properties in ExperimentClass. Their grid
            // positions, 58 and 59, are the highest in the list.
            dbFields.Add(new ColumnsProperties { ColumnName = "Thr_down", ColumnType = "REAL", Required = false, Selected = false, DbColumnIndex = 47, DataGridColumnIndex = 58 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Thr_up", ColumnType = "REAL", Required = false, Selected = false, DbColumnIndex = 48, DataGridColumnIndex = 59 });

            // Table positions 49 and 50 come from the DB_ constants, so those constants stay
            // correct only while exactly 49 entries precede RawData in the list.
            dbFields.Add(new ColumnsProperties { ColumnName = "RawData", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = DB_RAWDATA_INDEX, DataGridColumnIndex = 53 });
            dbFields.Add(new ColumnsProperties { ColumnName = "StartleData", ColumnType = "TEXT", Required = false, Selected = false, DbColumnIndex = DB_STARTLEDATA_INDEX, DataGridColumnIndex = 54 });
            // Entries from here on come after StartleData in table order but are scattered in grid
            // order: AnimalWeight 15, Enabled 0, PeakToPeak 30 and DetectionTimeout 31.
            dbFields.Add(new ColumnsProperties { ColumnName = "AnimalWeight", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 51, DataGridColumnIndex = 15 });
            dbFields.Add(new ColumnsProperties { ColumnName = "Enabled", ColumnType = "BOOLEAN", Required = false, Selected = true, DbColumnIndex = 52, DataGridColumnIndex = 0 });
            dbFields.Add(new ColumnsProperties { ColumnName = "PeakToPeak", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 53, DataGridColumnIndex = 30 });
            dbFields.Add(new ColumnsProperties { ColumnName = "DetectionTimeout", ColumnType = "DOUBLE", Required = false, Selected = false, DbColumnIndex = 54, DataGridColumnIndex = 31 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ScaleGain", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = 55, DataGridColumnIndex = 55 });
            dbFields.Add(new ColumnsProperties { ColumnName = "ScaleOffset", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = GRID_RAWDATA_INDEX, DataGridColumnIndex = GRID_RAWDATA_INDEX });
            dbFields.Add(new ColumnsProperties { ColumnName = "ADCResolution", ColumnType = "INT", Required = false, Selected = false, DbColumnIndex = GRID_STARTLEDATA_INDEX, DataGridColumnIndex = GRID_STARTLEDATA_INDEX });
        }

        /// <summary>
        /// Builds "(Name TYPE,Name TYPE,...)" from dbFields in list order, for example "(Number
        /// INT,Cubicle INT,Timer DOUBLE,...,ADCResolution INT)". Names and types are appended
        /// verbatim, with no quoting or escaping and no space after the commas.
        /// </summary>
        public string CreateTableFields()
        {
            StringBuilder sb = new StringBuilder();

            _ = sb.Append('(');
            foreach (ColumnsProperties col in dbFields)
            {
                _ = sb.Append(col.ColumnName);
                _ = sb.Append(' ');
                _ = sb.Append(col.ColumnType);
                _ = sb.Append(',');
            }
            // Drops the trailing comma left by the last entry. On an empty list this removes the
            // opening parenthesis instead, so the result would be just ")".
            _ = sb.Remove(sb.Length - 1, 1);
            _ = sb.Append(')');

            return sb.ToString();
        }

        public string InsertTableFields()
        {
            StringBuilder sb = new StringBuilder();

            _ = sb.Append('(');
            foreach (ColumnsProperties col in dbFields)
            {
                _ = sb.Append('@');
                _ = sb.Append(col.ColumnName);
                _ = sb.Append(',');
            }
            // This uses the same trailing-comma removal, with the same empty-list result, as
            // CreateTableFields.
            _ = sb.Remove(sb.Length - 1, 1);
            _ = sb.Append(')');

            return sb.ToString();
        }
    }

    /// <summary>
    /// One column descriptor: its SQL name and type text, two flags whose meaning is decided by the
    /// code that reads them, the column's position in the table, and its position in the data grid.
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
