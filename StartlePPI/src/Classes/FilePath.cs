/*
 * The folders and files that the program last used: the experiment, protocol and calibration
 * folders that the file dialogs open in, the open protocol file, and the results database
 * (LastDBFolder\ActiveDBName) with the session that is being recorded.
 */
using System;
using System.IO;

namespace StartlePPI.Classes
{
    public static class FilePath
    {
        private static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "StartlePPI");

        public static string LastDBFolder { get; set; } = Home;

        public static string ActiveDBName { get; set; } = "Results.db";

        public static string CurrentSessionName { get; set; }

        public static string LastExperimentFolder { get; set; } = Home;

        public static string LastProtocolFolder { get; set; } = Home;

        public static string LastCalibrationFolder { get; set; } = Home;

        public static string ProtocolFile { get; set; }
    }
}
