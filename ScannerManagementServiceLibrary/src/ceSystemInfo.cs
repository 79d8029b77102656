/*
 * Data contract holding trap and notification settings. On a new instance, six trap flags start at
 * 2, while ceEnableUpdateTrap and ceNotifyErrorCategory start at 0 and ceModuleVersion starts
 * empty.
 */
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;

namespace ScannerManagementServiceLibrary
{
    [DataContract(Namespace = "")]
    public class ceSystemInfo
    {
        /// <summary>
        /// Has no initializer, so unlike the other trap flags it starts at 0.
        /// </summary>
        [DataMember]
        public long ceEnableUpdateTrap { get; set; }

        [DataMember]
        public long ceEnableConnectTrap { get; set; } = 2;

        [DataMember]
        public long ceEnablePowerTrap { get; set; } = 2;


        [DataMember]
        public long ceEnableLogonTrap { get; set; } = 2;


        [DataMember]
        public long ceEnableScanTrap { get; set; } = 2;


        [DataMember]
        public long ceEnableRollerTrap { get; set; } = 2;


        [DataMember]
        public long ceEnableErrorTrap { get; set; } = 2;

        [DataMember]
        public long ceNotifyErrorCategory { get; set; }

        [DataMember]
        public string ceModuleVersion { get; set; } = "";
    }


}
