/*
 * The experiment that the main window edits: its DataSet of genders, treatments, stages, trials
 * and animals, created new, saved to an .xml file with its schema and loaded back.
 */
using System;
using System.Data;
using System.Linq;
using StartlePPI.Classes;

namespace StartlePPI
{
    public class Session
    {
        public Session()
        {
            MyExperiment = new Experiment(new DataSet(), "temporary");
        }

        public Experiment MyExperiment { get; private set; }

        /// <summary>
        /// Starts a new experiment in the same DataSet, so bound views stay valid; the tables are
        /// refilled with the genders, a first treatment and a first stage.
        /// </summary>
        public void CreateNewExperiment(string name)
        {
            MyExperiment = new Experiment(MyExperiment.ExperimentDS, name);
        }

        /// <summary>
        /// Writes the experiment's tables with their schema; the DataSet takes the experiment's
        /// name, so loading gives it back.
        /// </summary>
        public void SaveExperimentToFile(string fileName)
        {
            MyExperiment.ExperimentDS.DataSetName = MyExperiment.ExperimentName;
            MyExperiment.ExperimentDS.WriteXml(fileName, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Replaces the experiment's rows with the file's and returns the experiment's name. The
        /// id counters continue after the highest ids that were read.
        /// </summary>
        public string LoadExperiment(string fileName)
        {
            var loaded = new DataSet();
            loaded.ReadXml(fileName, XmlReadMode.ReadSchema);
            MyExperiment.ClearExperiment();
            MyExperiment.ExperimentDS.Merge(loaded, false, MissingSchemaAction.Ignore);
            MyExperiment.ExperimentDS.AcceptChanges();
            MyExperiment.ExperimentName = loaded.DataSetName;
            MyExperiment.TreatmentIdNumber = NextId("Treatments", "TreatmentID");
            MyExperiment.StageIdNumber = NextId("Stages", "StageID");
            MyExperiment.AnimalIdNumber = NextId("Animals", "AnimalID");
            return loaded.DataSetName;
        }

        private ulong NextId(string table, string column)
        {
            return MyExperiment.ExperimentDS.Tables[table].Rows.Cast<DataRow>()
                .Select(r => ulong.TryParse(Convert.ToString(r[column]), out ulong id) ? id : 0)
                .DefaultIfEmpty(0UL).Max() + 1;
        }
    }
}
