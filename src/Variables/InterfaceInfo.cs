/*
 * Gathers the settings of one interface into a value struct: identifiers, hospital data, endpoint
 * URLs, signing and credential strings, device info, and nested settings for mobile pay,
 * prescription circulation, cloud image and one-code payment.
 */
using System.ComponentModel.DataAnnotations;

namespace DordaVik.Variables
{
    public struct InterfaceInfo
    {
        public int interfaceDr;
        public int interfaceDr_TY;
        public int mainInterfaceDr;
        public string interfaceID;
        public string interfaceName;
        public int hisHospitalDr;
        public int hospitalDr;
        public string hospitalName;
        public string hospitalNO;
        public string hospitalLevel;
        /// <summary>
        /// Each endpoint is a separate string, so every service address is set on its own.
        /// </summary>
        public string centerURL;
        public string centerURL2;
        public string uploadURL;
        public string downURL;
        public string cardURL;
        public string ecURL;
        public string areaCode;
        public string dllName;
        public string version;
        public string signatureType;
        public string recivedSystem;
        public string appId;
        public string privateKey;
        public string secretKey;
        public string publicKey;
        public string AK;
        public string SK;
        public string Secret;
        public string dev_no;
        public string dev_safe_info;
        public string cainfo;
        public string BusinessID;
        public string CreditID;
        public string operatoType;
        public string fileName;
        /// <summary>
        /// MobilePay and PresCir share the BranchBusinessInfo type and so carry the same set of
        /// settings.
        /// </summary>
        public BranchBusinessInfo MobilePay;
        public BranchBusinessInfo PresCir;
        public CloudImage cloudImage;
        public OneCodePayInfo oneCodePay;
    }
}
