/*
 * Data-contract types the service serializes for its log and update-file operations. Each one sets
 * Namespace to empty, so serialized elements carry no contract namespace, and only [DataMember]
 * properties are written. Types whose constructor assigns values start strings as empty rather
 * than null and numbers at 0. ServiceResult and UpdateFileInformation have no constructor, so
 * their numbers start at 0 and ContentType starts as null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;

namespace ScannerManagementServiceLibrary
{
    [DataContract(Namespace = "")]
    public class ServiceResult
    {
        [DataMember]
        public long Result { get; set; }
    }

    [DataContract(Namespace = "")]
    public class LogTypeInformation
    {
        [DataMember]
        public long LogType { get; set; }
        public LogTypeInformation()
        {
            LogType = 0;
        }
    }

    [DataContract(Namespace = "")]
    public class LogStatusInformaiton
    {
        [DataMember]
        public long Status { get; set; }
        public LogStatusInformaiton()
        {
            Status = 0;
        }
    }

    /// <summary>
    /// Inherits LogType from LogTypeInformation, whose constructor already sets it to 0 before this
    /// constructor runs. Status here is its own property, separate from LogStatusInformaiton.
    /// </summary>
    [DataContract(Namespace = "")]
    public class LogInformation : LogTypeInformation
    {
        [DataMember]
        public String FileName { get; set; }
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public String TimeCreated { get; set; }
        [DataMember]
        public long Status { get; set; }
        public LogInformation()
        {
            LogType = 0;
            FileName = "";
            Size = 0;
            TimeCreated = "";
            Status = 0;
        }
    }

    [DataContract(Namespace = "")]
    public class UpdateInformation
    {
        [DataMember]
        public String FileName { get; set; }
        [DataMember]
        public long UpdateType { get; set; }
        [DataMember]
        public long SubType { get; set; }
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public long ContentLength { get; set; }
        /// <summary>
        /// Dates are kept as plain strings, and nothing here checks their format.
        /// </summary>
        [DataMember]
        public String createdDate { get; set; }
        [DataMember]
        public String modifiedDate { get; set; }
        [DataMember]
        public String FileID { get; set; }
        [DataMember]
        public long Status { get; set; }

        public UpdateInformation()
        {
            FileName = "";
            UpdateType = 0;
            SubType = 0;
            Size = 0;
            ContentLength = 0;
            createdDate = "";
            modifiedDate = "";
            FileID = "";
            Status = 0;
        }
    }

    [DataContract(Namespace = "")]
    public class UpdateFileInformation
    {
        [DataMember]
        public long Length { get; set; }
        [DataMember]
        public long Type { get; set; }
        [DataMember]
        public long SubType { get; set; }
        [DataMember]
        public String ContentType { get; set; }
    }

    [DataContract(Namespace = "")]
    public class ReadLogFileInfo
    {
        [DataMember]
        public long StartPostion { get; set; }
        [DataMember]
        public long ReadLength { get; set; }
        [DataMember]
        public long FileSize { get; set; }
        /// <summary>
        /// All three positions and sizes stay at their default of 0.
        /// </summary>
        public ReadLogFileInfo()
        {
        }
    }

    [DataContract(Namespace = "")]
    public class UpdateFileList
    {
        /// <summary>
        /// Serialized under the name FileInfos rather than FileList, so clients see that name.
        /// </summary>
        [DataMember(Name = "FileInfos")]
        public List<UpdateInformation> FileList { get; set; }

        public UpdateFileList()
        {
            // An empty list is created so a new instance serializes an empty collection instead of
            // null.
            FileList = new List<UpdateInformation>();
        }
    }

}
