/*
 * Loads settings lazily from an XML file into one shared, cached instance, and WriteXml saves an
 * instance in the same XmlSerializer layout. The Config getter logs each access, reads the file on
 * first use from ConfigPath or a built-in default, and keeps the result in the static field, so
 * ConfigPath must be set before the first access to have any effect.
 */
using WelraNex;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace elements
{
    public class ClueConfig
    {
        public static ClueConfig config;
        public static string ConfigPath { get; set; }

        public static ClueConfig Config
        {
            get
            {
                writeToLogFile("getting config");
                // A read that throws leaves config null, so the next access tries to read the file
                // again.
                if (config == null)
                {
                    if(ConfigPath == null)
                    {
                        ConfigPath = @"D:\cluebizsolutions\NewPortal\NewPortal\cluebizconfig.xml";
                    }
                    config = ReadXml(ConfigPath);
                }

                return config;
            }
        }

        public string ConnectionString { get; set; }

        public string PhysicalPath { get; set; }

        public string PETempFolder { get; set; }

        public string Beta { get; set; }

        public List<string> TestList { get; set; }

        public bool VerifyEmail { get; set; }

        public List<string> VerifyEmailAddresses { get; set; }

        public void WriteXml(string filename)
        {
            // The serializer is built from the runtime type, so an instance of a subclass writes
            // its own members too.
            XmlSerializer xs = new XmlSerializer(this.GetType());
            using (StreamWriter writer = new StreamWriter(filename))
            {
                xs.Serialize(writer, this);
                writer.Close();
            }
        }

        public static ClueConfig ReadXml(string filename)
        {
            writeToLogFile("readxml");
            XmlSerializer xs = new XmlSerializer(typeof(ClueConfig));
            using (StreamReader reader = new StreamReader(filename))
            {
                return xs.Deserialize(reader) as ClueConfig;
            }
        }


        public static void writeToLogFile(string logMessage)
        {
            ClueLog.log(logMessage, ClueLogLevel._2_INFO, @"%temp%\cluebizconfig.log", "", false);
        }

    }
}
