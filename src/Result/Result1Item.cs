/*
 * Flat row of 23 string properties named in lower snake case, such as psn_no and setl_id. Counts
 * (cnt), day spans (prd_days), dates and times are strings too, so a caller must parse them
 * itself. Renaming a property changes the name that any name-based JSON mapping sees.
 */
namespace DordaVik.Result.Insu
{
    /// <summary>
    /// 药品查询返回结果行
    /// </summary>
    public class Result1Item
    {
        public string psn_no { get; set; }
        public string psn_cert_type { get; set; }
        public string certno { get; set; }
        public string med_type { get; set; }
        public string fixmedins_code { get; set; }
        public string fixmedins_name { get; set; }
        public string dise_codg { get; set; }
        public string dise_name { get; set; }
        public string diag_code { get; set; }
        public string diag_name { get; set; }
        public string hilist_code { get; set; }
        public string hilist_name { get; set; }
        public string cnt { get; set; }
        public string dosform_name { get; set; }
        public string spec { get; set; }
        public string sin_dos_dscr { get; set; }
        public string used_frqu_dscr { get; set; }
        public string prd_days { get; set; }
        public string medc_way_dscr { get; set; }
        public string begndate { get; set; }
        public string enddate { get; set; }
        public string setl_time { get; set; }
        public string setl_id { get; set; }
    }
}
