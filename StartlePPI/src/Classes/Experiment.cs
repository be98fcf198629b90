using System.Windows;
using System.Windows.Media;
using System.Data;
using System.Drawing;
using System;

namespace StartlePPI.Classes
{
    /// <summary>
    /// Capsules the elements of one experiment
    /// </summary>
    public class Experiment
    {
        /// <summary>
        /// Gets or sets the name of the experiment.
        /// </summary>
        /// <value>
        /// The name of the experiment.
        /// </value>
        public string ExperimentName { get; set; }
        /// <summary>
        /// Gets or sets the experiment dataset.
        /// </summary>
        /// <value>
        /// The experiment dataset.
        /// </value>
        public DataSet ExperimentDS { get; set; }
        /// <summary>
        /// Gets or sets the stage identifier number.
        /// </summary>
        /// <value>
        /// The stage identifier number.
        /// </value>
        public ulong StageIdNumber { get; set; }
        /// <summary>
        /// Gets or sets the treatment identifier number.
        /// </summary>
        /// <value>
        /// The treatment identifier number.
        /// </value>
        public ulong TreatmentIdNumber { get; set; }
        /// <summary>
        /// Gets or sets the test identifier number.
        /// </summary>
        /// <value>
        /// The test identifier number.
        /// </value>
        public ulong TestIdNumber { get; set; }
        /// <summary>
        /// Gets or sets the animal identifier number.
        /// </summary>
        /// <value>
        /// The animal identifier number.
        /// </value>
        public ulong AnimalIdNumber { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Experiment"/> class.
        /// </summary>
        /// <param name="parentDataset">The parent dataset.</param>
        /// <param name="expName">Experiment name.</param>
        public Experiment( DataSet parentDataset, string expName )
        {
            // ExperimentName and the id counters must be set before the Init calls. AddNewStage
            // copies ExperimentName into the Protocol column, and the default stage and treatment
            // take their IDs from the counters. After construction both of those counters stand at
            // 2.
            ExperimentDS = parentDataset;
            StageIdNumber = 1;
            TreatmentIdNumber = 1;
            AnimalIdNumber = 1;
            ExperimentName = expName;

            // All five tables must exist before InitTablesRelations, which looks up columns in
            // Treatments, Stages, Trials and Animals.
            InitGendersTable();
            InitTrialsTable();
            InitStagesTable();
            InitTreatmentsTable();
            InitAnimalsTable();
            InitTablesRelations();
        }

        /// <summary>
        /// Clears all the data of the experiment
        /// </summary>
        public void ClearExperiment()
        {
            // Trials, the child side of two relations, is emptied before its parents. The counters
            // restart at 1 and no default stage or treatment is re-added, so the next
            // AddNewTreatment creates ID "1".
            ExperimentDS.Tables[ "Trials" ].Clear();
            ExperimentDS.Tables[ "Treatments" ].Clear();
            ExperimentDS.Tables[ "Stages" ].Clear();
            ExperimentDS.Tables[ "Animals" ].Clear();
            ExperimentDS.Tables[ "Genders" ].Clear();
            StageIdNumber = 1;
            TreatmentIdNumber = 1;
            TestIdNumber = 1;
            AnimalIdNumber = 1;
        }

        /// <summary>
        /// Inits the genders table.
        /// </summary>
        public void InitGendersTable()
        {
            // The Tables indexer returns null for an unknown name, so an existing Genders table
            // and its rows are kept.
            if ( ExperimentDS.Tables[ "Genders" ] == null ) // If Table doesn't exists, then it create a new one
            {
                DataTable genders = new DataTable( "Genders" );
                genders.Columns.Add( new DataColumn( "GenderDesc", typeof( string ) ) );
                // Views bound to DefaultView list the genders alphabetically (Female, Male, N/D),
                // whatever order they were inserted in.
                genders.DefaultView.Sort = "GenderDesc";
                genders.Columns[ "GenderDesc" ].Unique = true;
                try
                {
                    ExperimentDS.Tables.Add( genders );
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( $"[InitGendersTable] Genders table already exists: {ex.Message}" );
                }
            }

            // To ensure that the first time this is created there is correct information
            if ( ExperimentDS.Tables[ "Genders" ].Rows.Count != 3 )
            {
              AddGenders();
            }
        }

        /// <summary>
        /// Adds the genders.
        /// </summary>
        public void AddGenders()
        {
            DataRow row = ExperimentDS.Tables[ "Genders" ].NewRow();
            DataRow row1 = ExperimentDS.Tables[ "Genders" ].NewRow();
            DataRow row2 = ExperimentDS.Tables[ "Genders" ].NewRow();
            row2[ 0 ] = "N/D";
            row[ 0 ] = "Male";
            row1[ 0 ] = "Female";

            try
            {
                // GenderDesc is unique, so a value already present throws and the rows after it in
                // this block are not added. For example, an existing "N/D" stops Male and Female
                // too.
                ExperimentDS.Tables[ "Genders" ].Rows.Add( row2 );
                ExperimentDS.Tables[ "Genders" ].Rows.Add( row );
                ExperimentDS.Tables[ "Genders" ].Rows.Add( row1 );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[AddGenders] error: {ex.Message}" );
            }
        }

        /// <summary>
        /// Inits the treatments table.
        /// </summary>
        public void InitTreatmentsTable()
        {
            // Unlike InitGendersTable, this always builds a new table. When the dataset already
            // has Treatments, Tables.Add throws a DuplicateNameException, the new table is dropped
            // and the default treatment is added to the existing one.
            DataTable treatments = new DataTable( "Treatments" );
            DataColumn tableColumn;

            // creates Treatment table
            tableColumn = new DataColumn( "TreatmentID" );
            // With no DataType the column is a string, matching the string Treatment and
            // TreatmentID columns it is related to, as DataRelation requires equal types. Unique
            // rejects a second row with the same TreatmentID with a ConstraintException.
            tableColumn.Unique = true;
            treatments.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Name" );
            tableColumn.DataType = Type.GetType( "System.String" );
            treatments.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Animals" );
            tableColumn.DataType = Type.GetType( "System.UInt64" );
            treatments.Columns.Add( tableColumn );

            try
            {
                ExperimentDS.Tables.Add( treatments );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[InitTreatmentsTable] Treatments table already exists: {ex.Message}" );
            }

            // Adds a new Treatment to the existing list
            AddNewTreatment();
        }

        /// <summary>
        /// Inits the animals table.
        /// </summary>
        public void InitAnimalsTable()
        {
            DataTable animals = new DataTable( "Animals" );
            DataColumn tableColumn;

            // Create new DataColumn, set DataType, ColumnName and add to DataTable.
            tableColumn = new DataColumn( "AnimalID" );
            // AnimalID has no DataType, so it is a string column and the ulong counter is stored
            // as text, e.g. 1 becomes "1".
            tableColumn.Unique = true;
            animals.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "NameID" );
            tableColumn.DataType = Type.GetType( "System.String" );
            animals.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Gender" );
            tableColumn.DataType = Type.GetType( "System.String" );
            animals.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Weight" );
            tableColumn.DataType = Type.GetType( "System.UInt16" );
            animals.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Color" );
            tableColumn.DataType = Type.GetType( "System.String" );
            animals.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "TreatmentID" );
            tableColumn.DataType = Type.GetType( "System.String" );
            animals.Columns.Add( tableColumn );

            try
            {
                ExperimentDS.Tables.Add( animals );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[InitAnimalsTable] Animals table already exists: {ex.Message}" );
            }
        }

        /// <summary>
        /// Inits the stages table.
        /// <para>Creates and add a Stage table if it doesn't exist</para>
        /// </summary>
        public void InitStagesTable()
        {
            // Same pattern as InitTreatmentsTable: an existing Stages table is kept and the
            // default stage goes into it. StageID carries no unique flag, so duplicate IDs are
            // accepted.
            DataTable stages = new DataTable( "Stages" );
            DataColumn tableColumn;

            // Create new DataColumn, set DataType ColumnName and add to DataTable.
            tableColumn = new DataColumn( "Protocol" );
            tableColumn.DataType = Type.GetType( "System.String" );
            stages.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "StageID" );
            tableColumn.DataType = Type.GetType( "System.String" );
            stages.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Name" );
            tableColumn.DataType = Type.GetType( "System.String" );
            stages.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Trials" );
            tableColumn.DataType = Type.GetType( "System.UInt64" );
            stages.Columns.Add( tableColumn );

            try
            {
                ExperimentDS.Tables.Add( stages );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[InitStagesTable] Stages table already exists: {ex.Message}" );
            }

            // Adds a new Stage to the existing list
            AddNewStage();
        }

        /// <summary>
        /// Inits the trials table.
        /// </summary>
        public void InitTrialsTable()
        {
            DataTable trials = new DataTable( "Trials" );
            DataColumn tableColumn;

            // Create new DataColumn, set DataType ColumnName and add to DataTable.
            tableColumn = new DataColumn( "AnimalID" );
            tableColumn.DataType = Type.GetType( "System.String" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "AnimalColor" );
            tableColumn.DataType = Type.GetType( "System.String" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "AnimalGender" );
            tableColumn.DataType = Type.GetType( "System.String" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "AnimalWeight" );
            tableColumn.DataType = Type.GetType( "System.UInt16" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Treatment" );
            tableColumn.DataType = Type.GetType( "System.String" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Protocol" );
            tableColumn.DataType = Type.GetType( "System.String" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Stage" );
            tableColumn.DataType = Type.GetType( "System.String" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Trial" );
            tableColumn.DataType = Type.GetType( "System.UInt64" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "BackColor" );
            tableColumn.DataType = Type.GetType( "System.Boolean" );
            trials.Columns.Add( tableColumn );

            tableColumn = new DataColumn( "Run" );
            tableColumn.DataType = Type.GetType( "System.UInt16" );
            trials.Columns.Add( tableColumn );

            try
            {
                ExperimentDS.Tables.Add( trials );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[InitTrialsTable] Trials table already exists: {ex.Message}" );
            }
        }

        /// <summary>
        /// Inits the tables relations.
        /// </summary>
        public void InitTablesRelations()
        {
            try
            {
                // createConstraints is false, so neither unique nor foreign-key constraints are
                // added. Child values need not match any parent row, and deleting or clearing a
                // parent leaves child rows untouched. Re-adding a relation with an existing name
                // throws and is only logged, so this can run more than once.
                ExperimentDS.Relations.Add(
                                            "trialTreatment",
                                            ExperimentDS.Tables[ "Treatments" ].Columns[ "TreatmentID" ],
                                            ExperimentDS.Tables[ "Trials" ].Columns[ "Treatment" ],
                                            false );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"Relations already exist: {ex.Message}" );
            }

            try
            {
                ExperimentDS.Relations.Add(
                                            "trialStage",
                                            ExperimentDS.Tables[ "Stages" ].Columns[ "StageID" ],
                                            ExperimentDS.Tables[ "Trials" ].Columns[ "Stage" ],
                                            false );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[InitTablesRelations] Relations already exist: {ex.Message}" );
            }

            try
            {
                ExperimentDS.Relations.Add(
                                            "animalTreatment",
                                            ExperimentDS.Tables[ "Treatments" ].Columns[ "TreatmentID" ],
                                            ExperimentDS.Tables[ "Animals" ].Columns[ "TreatmentID" ],
                                            false );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[InitTablesRelations] !!!!!!!! Relations already exist: {ex.Message}" );
            }
        }

        /// <summary>
        /// Adds the new treatment.
        /// </summary>
        public void AddNewTreatment()
        {
            DataRow newRow = ExperimentDS.Tables[ "Treatments" ].NewRow();
            // The counter advances only after Rows.Add succeeds, so a failed add leaves it
            // unchanged and the next call tries the same ID.
            newRow[ "TreatmentID" ] = TreatmentIdNumber.ToString();
            newRow[ "Name" ] = "Treatment " + TreatmentIdNumber.ToString();
            newRow[ "Animals" ] = 0;

            try
            {
                ExperimentDS.Tables[ "Treatments" ].Rows.Add( newRow );
                TreatmentIdNumber++;
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.ToString() );
            }
        }

        /// <summary>
        /// Adds the new stage.
        /// </summary>
        public void AddNewStage()
        {
            DataRow newRow = ExperimentDS.Tables[ "Stages" ].NewRow();
            newRow[ "StageID" ] = StageIdNumber.ToString();
            newRow[ "Protocol" ] = ExperimentName;
            newRow[ "Name" ] = "Stage " + StageIdNumber.ToString();
            // A new stage starts with one trial and takes the experiment name as its Protocol.
            newRow[ "Trials" ] = 1;

            try
            {
                ExperimentDS.Tables[ "Stages" ].Rows.Add( newRow );
                StageIdNumber++;
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.ToString() );
            }
        }

        /// <summary>
        /// Adds the new animal.
        /// </summary>
        public void AddNewAnimal()
        {
            DataRow newRow = ExperimentDS.Tables[ "Animals" ].NewRow();
            newRow[ "AnimalID" ] = AnimalIdNumber;
            newRow[ "NameID" ] = "Animal " + AnimalIdNumber.ToString();
            // "N/D" matches one of the default Genders rows.
            newRow[ "Gender" ] = "N/D";
            newRow[ "Weight" ] = 0;
            newRow[ "Color" ] = "";
            newRow[ "TreatmentID" ] = "";

            try
            {
                ExperimentDS.Tables[ "Animals" ].Rows.Add( newRow );
                AnimalIdNumber++;
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.ToString() );
            }
        }

        /// <summary>
        /// Adds the new animals.
        /// </summary>
        /// <param name="quantity">The quantity.</param>
        /// <param name="treatment">The treatment.</param>
        /// <param name="gender">The gender.</param>
        /// <param name="weight">The weight.</param>
        /// <param name="color">The color.</param>
        public void AddNewAnimals( uint quantity, string treatment, string gender, uint weight, string color )
        {
            // A quantity of 0 adds nothing.
            if ( quantity > 0)
            {
                DataRow newRow;
            
                // Comparing int i with uint quantity is done in long, so the loop runs exactly
                // quantity times.
                for ( int i = 0; i < quantity; i++ )
                {
                    newRow = ExperimentDS.Tables[ "Animals" ].NewRow();
                    newRow[ "AnimalID" ] = AnimalIdNumber;
                    newRow[ "NameID" ] = "Animal " + AnimalIdNumber.ToString();
                    newRow[ "Gender" ] = gender;
                    // Weight must fit the UInt16 column (0 to 65535). A larger value throws on
                    // this assignment, outside the try, so it reaches the caller and the remaining
                    // animals are not added.
                    newRow[ "Weight" ] = weight;
                    newRow[ "Color" ] = color;
                    newRow[ "TreatmentID" ] = treatment;

                    try
                    {
                        // A row that fails to add is reported and skipped, and its AnimalIdNumber
                        // is reused for the next row.
                        ExperimentDS.Tables[ "Animals" ].Rows.Add( newRow );
                        AnimalIdNumber++;
                    }
                    catch ( Exception ex )
                    {
                        System.Windows.MessageBox.Show( ex.ToString() );
                    }
                }
            }
        }

        /// <summary>
        /// Removes the treatment.
        /// </summary>
        /// <param name="indexRow">The index row.</param>
        public void RemoveTreatment( int indexRow )
        {
            try
            {
                // Delete followed by AcceptChanges removes the row from Rows at once, so later
                // rows shift down one index. An out-of-range index is only logged.
                DataRow existingRow = ExperimentDS.Tables[ "Treatments" ].Rows[ indexRow ];
                existingRow.Delete();
                existingRow.AcceptChanges();
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[RemoveTreatment] error: {ex.Message}" );
            }
        }

        /// <summary>
        /// Removes the stage.
        /// </summary>
        /// <param name="indexRow">The index row.</param>
        public void RemoveStage( int indexRow )
        {
            try
            {
                DataRow existingRow = ExperimentDS.Tables[ "Stages" ].Rows[ indexRow ];
                existingRow.Delete();
                existingRow.AcceptChanges();
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[RemoveStage] error: {ex.Message}" );
            }
        }

        /// <summary>
        /// Removes the animal.
        /// </summary>
        /// <param name="indexRow">The index row.</param>
        public void RemoveAnimal( int indexRow )
        {
            try
            {
                // As for treatments and stages, AcceptChanges removes the row from Rows at once,
                // also for a row of an opened experiment.
                DataRow existingRow = ExperimentDS.Tables[ "Animals" ].Rows[ indexRow ];
                existingRow.Delete();
                existingRow.AcceptChanges();
            }
            catch ( Exception ex )
            {
                Console.WriteLine( $"[RemoveAnimal] error: {ex.Message}" );
            }
        }
    }
}
