/*
 * Keeps the rig's calibration values in an XML file and reads them back. ScaleGainConfig holds
 * each decimal value as a double that XmlSerializer ignores, paired with a string property that
 * the serializer writes and reads, so every decimal goes through one invariant-culture format and
 * parse step. ScaleGainConfigManager writes a config to a fixed path under FilePath.LastDBFolder.
 * On load, it first creates that file from defaults when the file is absent.
 */
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using StartlePPI.Classes;

namespace StartlePPI
{
    /// <summary>
    /// Gain系统配置类
    /// </summary>
    public class ScaleGainConfig
    {
        // 体重转换参数
        [XmlElement("SmallMice")]
        public string SmallMiceString
        {
            // Rounds to at most two decimals with a dot separator whatever the machine culture, so
            // 2.456 is written as "2.46" and the value loaded later differs from the one saved.
            get => Format(SmallMice);
            set => SmallMice = Parse(value);
        }

        [XmlElement("RegularMice")]
        public string RegularMiceString
        {
            get => Format(RegularMice);
            set => RegularMice = Parse(value);
        }

        [XmlElement("RatTo100g")]
        public string RatTo100gString
        {
            get => Format(RatTo100g);
            set => RatTo100g = Parse(value);
        }

        [XmlElement("RatTo250g")]
        public string RatTo250gString
        {
            get => Format(RatTo250g);
            set => RatTo250g = Parse(value);
        }

        [XmlElement("RatTo450g")]
        public string RatTo450gString
        {
            get => Format(RatTo450g);
            set => RatTo450g = Parse(value);
        }

        [XmlElement("RatTo800g")]
        public string RatTo800gString
        {
            get => Format(RatTo800g);
            set => RatTo800g = Parse(value);
        }

        /// <summary>
        /// These initializers act as defaults: XmlSerializer builds the object with the
        /// parameterless constructor, so any element missing from the file keeps these values.
        /// </summary>
        [XmlIgnore] public double SmallMice { get; set; } = 4.0;
        [XmlIgnore] public double RegularMice { get; set; } = 3.2;
        [XmlIgnore] public double RatTo100g { get; set; } = 2.7;
        [XmlIgnore] public double RatTo250g { get; set; } = 2.2;
        [XmlIgnore] public double RatTo450g { get; set; } = 1.9;
        [XmlIgnore] public double RatTo800g { get; set; } = 1.7;

        /// <summary>
        /// These are written as plain numbers without a string wrapper and are limited to 0–255.
        /// </summary>
        public byte VibratorFrequencyMouse { get; set; } = 40;
        public byte VibratorFrequencyRat { get; set; } = 40;
        public byte VibratorAmpliPotsMouse { get; set; } = 200;
        public byte VibratorAmpliPotsRat { get; set; } = 200;

        [XmlElement("OffsetTargetV")]
        public string OffsetTargetVString
        {
            get => Format(OffsetTargetV);
            set => OffsetTargetV = Parse(value);
        }

        [XmlElement("OffsetTolerance")]
        public string OffsetToleranceString
        {
            get => Format(OffsetTolerance);
            set => OffsetTolerance = Parse(value);
        }

        [XmlElement("GainTolerance")]
        public string GainToleranceString
        {
            get => Format(GainTolerance);
            set => GainTolerance = Parse(value);
        }

// 辅助方法（处理0.##格式）
        private static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Invalid or null text yields 0, not the default above. With NumberStyles.Float and the
        /// invariant culture, a comma decimal such as "3,1" fails and loads as 0, while "1e-2"
        /// loads as 0.01.
        /// </summary>
        private static double Parse(string input)
        {
            return double.TryParse(input,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var result)
                ? result
                : 0;
        }

        [XmlIgnore] public double OffsetTargetV { get; set; } = 3.1;
        [XmlIgnore] public double OffsetTolerance { get; set; } = 0.05; // 偏移量允许误差绝对值
        [XmlIgnore] public double GainTolerance { get; set; } = 100; // 增益绝对误差
    }

    public class ScaleGainConfigManager
    {
        // 状态设定的本地xml存储地址
        private static readonly string configFilePath = FilePath.LastDBFolder + "\\PlatformGain.xml";

        /// <summary>
        /// StreamWriter creates or truncates the file, so each save replaces the whole config.
        /// </summary>
        public static void SaveConfig(ScaleGainConfig config)
        {
            // 创建XmlSerializer实例
            var serializer = new XmlSerializer(typeof(ScaleGainConfig));

            // The folder (Documents\StartlePPI) may not exist yet on a fresh machine.
            Directory.CreateDirectory(Path.GetDirectoryName(configFilePath));
            // 将序列化的数据写入本地PlatformGain.xml
            using (var writer = new StreamWriter(configFilePath))
            {
                serializer.Serialize(writer, config);
            }
        }

        public static ScaleGainConfig LoadConfig()
        {
            // The returned object is the same instance just saved, so later loads read back this
            // default file.
            if (!File.Exists(configFilePath))
            {
                //每一次模块运行时，如果本地没有xml保存文档,则会创建一个并自行保存
                var config = new ScaleGainConfig();
                SaveConfig(config);
                return config;
            }

            // 创建XmlSerializer实例
            var serializer = new XmlSerializer(typeof(ScaleGainConfig));

            // 读取本地PlatformGain.xml中的数据并反序列化
            using (var reader = new StreamReader(configFilePath))
            {
                // Each string element passes through Parse during deserialization, so a malformed
                // number loads as 0 instead of throwing.
                return (ScaleGainConfig)serializer.Deserialize(reader);
            }
        }
    }
}
