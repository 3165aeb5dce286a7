/*
 * Two plain string records filled after login: RoleInfo describes one logon group, hospital and
 * location choice, and UserInfo the signed-in user and the machine used. LoginUser holds an array
 * of RoleInfo and, outside its JSON, a single UserInfo. Nothing here uses the imported
 * DordaVik.Common namespace.
 */
using DordaVik.Common;

namespace DordaVik.Entity
{
    class RoleInfo
    {

        public string defaultMenuType { get; set; }
        /// <summary>
        /// isDefault and logLocIsDefault are strings, so comparisons must use the exact text
        /// received.
        /// </summary>
        public string isDefault { get; set; }
        public string logonGroupDesc { get; set; }
        public string logonGroupID { get; set; }
        public string logonHospCode { get; set; }
        public string logonHospDesc { get; set; }
        public string logonHospID { get; set; }

        public string logonUserDesc { get; set; }
        public string logonUserID { get; set; }
        public string mainInterface { get; set; }
        public string path { get; set; }
        public string pathDesc { get; set; }

        public string logonLocID { get; set; }
        public string logonLocDesc { get; set; }
        public string logLocIsDefault { get; set; }
    }

    class UserInfo
    {
        public string userID { get; set; }
        public string userCode { get; set; }
        public string userName { get; set; }
        public string locID { get; set; }
        public string locDesc { get; set; }
        public string groupID { get; set; }
        public string groupDesc { get; set; }
        public string hospID { get; set; }
        /// <summary>
        /// sessionID and the address fields are plain strings with no format checks.
        /// </summary>
        public string sessionID { get; set; }
        public string hospCode { get; set; }
        public string language { get; set; }
        public string deviceID { get; set; }

        public string hostName { get; set; }

        public string ipv4 { get; set; }


        public string ipv6 { get; set; }

        public string mac { get; set; }

        public string loginIp { get; set; }
        public string interfaceDr { get; set; }

    }
}
