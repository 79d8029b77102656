/*
 * Loads flat key/value settings from AppConfig.xml in the entry executable's folder and serves
 * lookups by key. Call Load before GetValue; until then every lookup returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
namespace ScannerManagementServiceLibrary
{
    class Appconfig
    {
        /// <summary>
        /// Keyed by each child element's name, with its inner text as the value.
        /// </summary>
        Dictionary<string, string> _Appconfig = null;
        protected string AppFilePath
        {
            get
            {
                // Uses the folder of the process's entry assembly, not the folder of this library.
                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                if (!path.EndsWith("\\"))
                {
                    path += "\\";
                }
                path += "AppConfig.xml";
                return path;
            }
        }
        public Appconfig()
        {
            _Appconfig = new Dictionary<string, string>();
        }
        public void Load()
        {
            string AppFile = this.AppFilePath;
            if (!File.Exists(AppFile))
            {
                throw new FileNotFoundException();
            }
            System.Xml.XmlDocument doc_Appconfig = new System.Xml.XmlDocument();
            doc_Appconfig.Load(AppFile);
            // Only the first Appconfig element is read; if none exists, AppconfigNodes[0] is null and
            // the loop throws.
            System.Xml.XmlNodeList AppconfigNodes = doc_Appconfig.GetElementsByTagName("Appconfig");
            foreach (XmlNode AppNode in AppconfigNodes[0].ChildNodes)
            {
                // Dictionary.Add throws on a repeated element name, and a second Load on the same
                // instance throws for the same reason.
                _Appconfig.Add(AppNode.Name, AppNode.InnerText);
            }
        }
        public string GetValue(string Key)
        {
            string value = "";
            // On a miss TryGetValue leaves value null, so it is set back to empty and callers
            // never get null.
            if (!_Appconfig.TryGetValue(Key, out value))
            {
                value = "";
            }
            return value;
        }
    }
}
