/*
 * Plain holder that pairs a log file name with an ID and a numeric status.
 */
using System.Xml.Serialization;

namespace ScannerManagementServiceLibrary
{
    public class LogFileInfo
    {
        public string FileName { get; set; }
        public string FileID { get; set; }
        public long Status { get; set; }
    }
}
