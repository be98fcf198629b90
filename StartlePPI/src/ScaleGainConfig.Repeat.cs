/*
 * Stores the six gain values for mouse and rat weight classes as XML in the last database folder.
 * LoadConfig writes and returns the defaults when no file exists, and otherwise reads the file
 * back.
 */
using System.IO;
using System.Xml.Serialization;
using StartlePPI.Classes;

namespace StartlePPI
{
    public class ScaleGainConfig
    {
        public double SmallMice { get; set; } = 4.2;
        public double RegularMice { get; set; } = 3.2;
        public double RatTo100g { get; set; } = 2.7;
        public double RatTo250g { get; set; } = 2.2;
        public double RatTo450g { get; set; } = 1.7;
        public double RatTo800g { get; set; } = 1.2;
    }

    public class ScaleGainConfigManager
    {
        /// <summary>
        /// The path is built once, when the class is first used, so a later change to
        /// FilePath.LastDBFolder does not move the file.
        /// </summary>
        private static readonly string configFilePath = FilePath.LastDBFolder + "\\PlatformGain.xml";

        public static void SaveConfig(ScaleGainConfig config)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ScaleGainConfig));
            // Replaces any existing file completely rather than appending.
            using (StreamWriter writer = new StreamWriter(configFilePath))
            {
                serializer.Serialize(writer, config);
            }
        }

        public static ScaleGainConfig LoadConfig()
        {
            if (!File.Exists(configFilePath))
            {
                ScaleGainConfig defaultConfig = new ScaleGainConfig();
                SaveConfig(defaultConfig);
                return defaultConfig;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(ScaleGainConfig));
            using (StreamReader reader = new StreamReader(configFilePath))
            {
                // Properties missing from the file keep their initializer defaults, because the
                // serializer creates the object first and then sets only the elements it finds.
                return (ScaleGainConfig)serializer.Deserialize(reader);
            }
        }
    }
}
