/*
 * Plain settings object persisted as XML by XmlSerializer in ShutdownAgent.config under the common
 * application data folder. The parameterless Load does not throw: on any read or parse failure it
 * traces the error and returns the defaults. Save overwrites the file and creates its folder
 * first.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;

namespace Talmedor.ShutdownAgent
{
    public class Settings
    {
        /// <summary>
        /// XmlSerializer reads and writes the public fields. A field keeps its initializer value
        /// when its element is absent or no file loads. Port is the UDP port that
        /// Program.InitializeUDPServer binds.
        /// </summary>
        public int Port = 262;
        public string ExecuteOnACFail;
        /// <summary>
        /// Seconds before the pending shutdown at which ExecuteOnACFail is launched.
        /// UDPServer.ShutdownPending compares it with its per-second countdown.
        /// </summary>
        public int ExecuteOnACFailBefore = 20;
        public string ExecuteOnACFailRecover;
        public string ExecuteOnLowBattery;
        public int ExecuteOnLowBatteryBefore = 20;
        public string ExecuteOnLowBatteryRecover;

        #region Constructors
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the instance it fills.
        /// </summary>
        public Settings()
        {
        }
        #endregion

        private static string fileName = string.Format("{0}\\ShutdownAgent.config",Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        
        public static Settings Load(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            using (StreamReader sr = new StreamReader(fileName))
            {
                return serializer.Deserialize(sr) as Settings;
            }
        }

        public void Save(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            if (!Directory.Exists(Path.GetDirectoryName(fileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }            
            // Passing false for append truncates the file, so the XML is replaced rather than
            // added to.
            using (StreamWriter sw = new StreamWriter(fileName,false))
            {
                serializer.Serialize(sw, this);
            }
        }

        public static Settings Load()
        {
            try
            {
                return Load(fileName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Settings loading exception:" + ex.Message);
                Trace.WriteLine(ex.StackTrace);
                return new Settings();
            }
        }

        public void Save()
        {
            Save(fileName);
        }
    }
}
