/*
 * Flat data row with ten auto-properties. The amount is a decimal, and every other field is a
 * string, dates and times included, with print date and print time held separately.
 */
namespace DordaVik.Result.ElectronicSettlementCertificates
{
    /// <summary>
    /// 电子结算凭证列表行
    /// </summary>
    public class EcSettlCertResultItem
    {
        public string Name { get; set; }
        public string InvNo { get; set; }
        public string PrintDate { get; set; }
        public string PrintTime { get; set; }
        public decimal PatAmount { get; set; }
        public string AdmDesc { get; set; }
        public string PatDr { get; set; }
        public string UpldBchno { get; set; }
        public string UploadFlag { get; set; }
        public string UpdateDateTime { get; set; }
    }
}
