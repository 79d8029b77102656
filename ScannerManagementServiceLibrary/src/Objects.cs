/*
 * Defines the data contracts for a scanner-management report. The root type Objects groups three
 * sections under the keys ceSystemInfo, ceDeviceInfo and ceDRScannerInfo. Device info holds
 * counters, status values and three history lists. Driver info holds version strings and a plugin
 * list. Constructors create empty lists and child sections so that callers can fill them in
 * directly.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Security.AccessControl;

using Microsoft.Win32;

namespace ScannerManagementServiceLibrary
{
    [DataContract(Namespace = "")]
    public class ceDeviceInfo
    {
        [DataMember]
        public uint ceDvInfoScanCount { get; set; }
        [DataMember]
        public uint ceDvInfoRollerCount { get; set; }
        [DataMember]
        public string ceDvInfoDeviceName { get; set; } = "";
        [DataMember]
        public long ceDvInfoDeviceType { get; set; } = 1L;
        [DataMember]
        public string ceDvInfoTimeStamp { get; set; } = "";
        [DataMember]
        public string ceDvInfoSerialNumber { get; set; } = "";
        [DataMember]
        public string ceDvInfofirmVersion { get; set; } = "";
        [DataMember]
        public long ceDvInfoDeviceStatus { get; set; }
        [DataMember]
        public long ceDvInfoRollerStatus { get; set; }
        [DataMember]
        public string ceDvInfoErrorStatus { get; set; } = "";
        /// <summary>
        /// The serialized key is ErrorHistory rather than the property name, so renaming the
        /// property leaves the output unchanged, but editing Name changes the wire format that
        /// consumers read. The ScanHistory and UpdateHistory members below follow the same rule.
        /// </summary>
        [DataMember(Name = "ErrorHistory")]
        public List<ErrorInfo> ErrorList { get; set; }
        [DataMember(Name = "ScanHistory")]
        public List<ScanInfo> ScanList { get; set; }
        [DataMember(Name = "UpdateHistory")]
        public List<UpdateInfo> UpdateList { get; set; }
        [DataMember]
        public string ceDvInfoHostName { get; set; } = "";


		/// <summary>
		/// Empty lists let code append history entries without checking for null. A DataContract
		/// serializer builds instances without running this constructor or the property
		/// initializers, so a list that is absent from the input stays null after deserialization.
		/// </summary>
		public ceDeviceInfo()
        {
            ErrorList = new List<ErrorInfo>();
            ScanList = new List<ScanInfo>();
            UpdateList = new List<UpdateInfo>();
        }
    }

    [DataContract(Namespace = "")]
    public class ErrorInfo
    {
        [DataMember]
        public string Value { get; set; } = "";
        [DataMember]
        public string Date { get; set; } = "";
    }

    [DataContract(Namespace = "")]
    public class ScanInfo
    {
        [DataMember]
        public uint ImageCount { get; set; }
        [DataMember]
        public string Result { get; set; } = "";
        [DataMember]
        public string Date { get; set; } = "";
    }

    [DataContract(Namespace = "")]
    public class UpdateInfo
    {
        [DataMember]
        public string Result { get; set; } = "";
        [DataMember]
        public string Date { get; set; } = "";
        [DataMember]
        public string Name { get; set; } = "";
        [DataMember]
        public string Version { get; set; } = "";
    }

    [DataContract(Namespace = "")]
    public class ceDRScannerInfo
    {
        [DataMember]
        public string ceDRDriverVersion { get; set; } = "";
        [DataMember]
        public string ceDRCappeVersion { get; set; } = "";
        [DataMember]
        public string ceDRCOTVersion { get; set; } = "";
        [DataMember]
        public string ceDRJobToolVersion { get; set; } = "";
		/// <summary>
		/// This member is written under the key Plugins. Each entry is a name and version pair, and
		/// the list starts empty on construction.
		/// </summary>
		[DataMember(Name = "Plugins")]
        public List<PluginInfo> PluginList { get; set; }

		public ceDRScannerInfo()
        {
            PluginList = new List<PluginInfo>();
        }
    }

    [DataContract(Namespace = "")]
    public class PluginInfo
    {
        [DataMember]
        public string Name { get; set; } = "";
        [DataMember]
        public string Version { get; set; } = "";
    }

    /// <summary>
    /// This is the top-level document. Each Name attribute drops the leading underscore of its
    /// property, so the output keys match the section type names.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Objects
    {
        [DataMember(Name = "ceSystemInfo")]
        public ceSystemInfo _ceSystemInfo { get; set; }
        [DataMember(Name = "ceDeviceInfo")]
        public ceDeviceInfo _ceDeviceInfo { get; set; }
        [DataMember(Name = "ceDRScannerInfo")]
        public ceDRScannerInfo _ceDRScannerInfo { get; set; }


        /// <summary>
        /// Every section exists as soon as the object is created, so callers can set nested
        /// properties without creating the sections first.
        /// </summary>
        public Objects()
        {
            _ceSystemInfo = new ceSystemInfo();
            _ceDeviceInfo = new ceDeviceInfo();
            _ceDRScannerInfo = new ceDRScannerInfo();
        }
    }
}
