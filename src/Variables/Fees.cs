/*
 * Holds one fee line as a plain value struct keyed by adm_Dr and mdtrtID, with codes and names for
 * the item and for the billing, accepting and ordering departments and doctors.
 */
using System;

namespace DordaVik.Variables
{
    public struct Fees
    {
        public int adm_Dr;
        public string mdtrtID;
        public string feeDetlSn;
        public string orderNO;
        public string hisCode;
        public string hisName;
        public string insuCode;
        public string insuName;
        /// <summary>
        /// Amount, count and price are strings, so any arithmetic needs explicit parsing first.
        /// </summary>
        public string sumamt;
        public string count;
        public string price;
        public string billDeptCode;
        public string billDeptName;
        public string billDrCode;
        public string billDrName;
        public string acceptDeptCode;
        public string acceptDeptName;
        public string orderDrCode;
        public string orderDrName;
        public string limitUseFlag;
        private DateTime occurTime;
        public string insuplc_admdvs;
    }
}
