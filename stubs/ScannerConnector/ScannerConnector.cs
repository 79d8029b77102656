// Stand-in for ScannerConnector.exe, the utility that talks to the attached scanner (a device).
// It reads the UTF-16 JSON command file named by its argument (Model, Operation, DataFile,
// ResultFile), writes DataFile for the operation asked for (a zip for Get-ScannerLog and
// Get-PushJobSetting, JSON for Get-ScannerSetting and Get-Localize-xx, holding the model and the
// operation) and writes ResultFile as UTF-16 JSON {"result":0}, or a non-zero result with a
// description for an operation it does not know.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ScannerConnector
{
    [DataContract]
    public class Command
    {
        [DataMember] public string Model { get; set; }
        [DataMember] public string Operation { get; set; }
        [DataMember] public string DataFile { get; set; }
        [DataMember] public string ResultFile { get; set; }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            string text = File.ReadAllText(UnixPath(args[0]));
            Command cmd = (Command)new DataContractJsonSerializer(typeof(Command)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            string content = string.Format("{{\"Model\":\"{0}\",\"Operation\":\"{1}\"}}", cmd.Model, cmd.Operation);
            string dataFile = UnixPath(cmd.DataFile);
            string result = "{\"result\":0}";

            if (cmd.Operation == "Get-ScannerLog" || cmd.Operation == "Get-PushJobSetting")
            {
                using (ZipArchive zip = new ZipArchive(new FileStream(dataFile, FileMode.Create), ZipArchiveMode.Create))
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(cmd.Operation + ".json").Open()))
                {
                    w.Write(content);
                }
            }
            else if (cmd.Operation == "Get-ScannerSetting" || cmd.Operation.StartsWith("Get-Localize-"))
            {
                File.WriteAllText(dataFile, content);
            }
            else
            {
                result = "{\"result\":1,\"description\":\"unknown operation\"}";
            }
            File.WriteAllText(UnixPath(cmd.ResultFile), result, Encoding.Unicode);
            return 0;
        }

        static string UnixPath(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
