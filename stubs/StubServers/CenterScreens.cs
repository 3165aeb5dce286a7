// Replacement for the insurance centre's functions behind the library's management screens (src/Forms:
// HospitalRegister, CenterQuery, EcSettlCertMainForm); adds to Center.Functions: 1201 medical institution
// information, 5205 a person's medication records, 4906 the status of an electronic settlement certificate
// (the certificate number is the centre's settlement id). Institutions are seeded from data/center_medins.json;
// the rest is read from the centre's tables (Center.cs).
using Newtonsoft.Json.Linq;

namespace StubServers
{
    public static class CenterScreens
    {
        public static void Map(WebApplication app)
        {
            Store.Exec(@"CREATE TABLE IF NOT EXISTS center_medins(fixmedins_code TEXT PRIMARY KEY, fixmedins_name TEXT, uscc TEXT, fixmedins_type TEXT,
                hosp_lv TEXT, admdvs TEXT)");
            foreach (JObject m in JObject.Parse(Store.ReadData("center_medins.json"))["medins"])
                Store.Exec("INSERT OR IGNORE INTO center_medins VALUES($c, $n, $u, $t, $l, $a)", ("$c", Center.S(m["fixmedins_code"])),
                    ("$n", Center.S(m["fixmedins_name"])), ("$u", Center.S(m["uscc"])), ("$t", Center.S(m["fixmedins_type"])),
                    ("$l", Center.S(m["hosp_lv"])), ("$a", Center.S(m["admdvs"])));
            var drugs = JObject.Parse(Store.ReadData("center_directory.json"))["items"]
                .Where(i => Center.S(i["list_type"]) is "101" or "102").ToDictionary(i => Center.S(i["hilist_code"]));

            // 1201 医药机构信息获取：medinsinfo {fixmedins_type, fixmedins_name, fixmedins_code}，按编号或名称查
            Center.Functions["1201"] = (msg, input) =>
            {
                JObject q = input["medinsinfo"] as JObject ?? Center.Data(input);
                JArray rows = new JArray(Store.Query(@"SELECT fixmedins_code, fixmedins_name, uscc, fixmedins_type, hosp_lv FROM center_medins
                    WHERE ($c='' OR fixmedins_code=$c) AND ($t='' OR fixmedins_type=$t) AND fixmedins_name LIKE $n ORDER BY fixmedins_code",
                    ("$c", Center.S(q["fixmedins_code"])), ("$t", Center.S(q["fixmedins_type"])), ("$n", "%" + Center.S(q["fixmedins_name"]) + "%"))
                    .Select(r => JObject.FromObject(r)));
                if (rows.Count == 0) throw Center.Fail("未查询到医药机构备案信息");
                return new JObject { ["medinsinfo"] = rows };
            };

            // 5205 人员用药记录查询：data {psn_no, begntime, endtime}，期间内有效结算的药品明细
            Center.Functions["5205"] = (msg, input) =>
            {
                JObject d = Center.Data(input);
                string psnNo = Center.Req(d, "psn_no", "人员编号");
                JObject p = Center.Person(psnNo);
                JArray rows = new JArray();
                foreach (var f in Store.Query(@"SELECT f.med_list_codg, f.cnt, s.setl_id, s.setl_time, v.med_type, v.fixmedins_code, v.dise_codg, v.dise_name,
                    v.begntime, v.endtime, m.fixmedins_name FROM center_fee f JOIN center_setl s ON s.setl_id=f.setl_id AND s.vali_flag=1
                    JOIN center_visit v ON v.mdtrt_id=f.mdtrt_id LEFT JOIN center_medins m ON m.fixmedins_code=v.fixmedins_code
                    WHERE f.psn_no=$p AND s.setl_time BETWEEN $b AND $e ORDER BY s.setl_time, f.feedetl_sn",
                    ("$p", psnNo), ("$b", Center.S(d["begntime"])), ("$e", Center.S(d["endtime"]) == "" ? "9999" : Center.S(d["endtime"]))))
                {
                    if (!drugs.TryGetValue((string)f["med_list_codg"], out JToken item)) continue;
                    rows.Add(new JObject
                    {
                        ["psn_no"] = psnNo, ["psn_cert_type"] = p["psn_cert_type"], ["certno"] = p["certno"], ["med_type"] = f["med_type"]?.ToString(),
                        ["fixmedins_code"] = f["fixmedins_code"]?.ToString(), ["fixmedins_name"] = f["fixmedins_name"]?.ToString(),
                        ["dise_codg"] = f["dise_codg"]?.ToString(), ["dise_name"] = f["dise_name"]?.ToString(),
                        ["diag_code"] = f["dise_codg"]?.ToString(), ["diag_name"] = f["dise_name"]?.ToString(),
                        ["hilist_code"] = item["hilist_code"], ["hilist_name"] = item["hilist_name"], ["cnt"] = Center.D(f["cnt"]),
                        ["dosform_name"] = "", ["spec"] = item["spec"], ["sin_dos_dscr"] = "", ["used_frqu_dscr"] = "", ["prd_days"] = "",
                        ["medc_way_dscr"] = "", ["begndate"] = f["begntime"]?.ToString(), ["enddate"] = f["endtime"]?.ToString(),
                        ["setl_time"] = f["setl_time"]?.ToString(), ["setl_id"] = f["setl_id"]?.ToString(),
                    });
                }
                return new JObject { ["feedetail"] = rows };
            };

            // 4906 电子结算凭证状态查询：data {FixmedinsCode, ElecSetlCertCode, ElecSetlCertNo(结算ID), …}
            Center.Functions["4906"] = (msg, input) =>
            {
                JObject d = Center.Data(input);
                string no = Center.Req(d, "ElecSetlCertNo", "电子结算凭证号码");
                var s = Store.Query(@"SELECT s.setl_id, s.kind, s.clr_type, s.vali_flag, v.fixmedins_code FROM center_setl s JOIN center_visit v ON v.mdtrt_id=s.mdtrt_id
                    WHERE s.setl_id=$s AND s.refd_setl_id IS NULL", ("$s", no));
                if (s.Count == 0 || (string)s[0]["fixmedins_code"] != Center.S(msg["fixmedins_code"])) throw Center.Fail("本机构无此电子结算凭证：" + no);
                string chk = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(no + "|" + s[0]["fixmedins_code"])))[..8];
                if (Center.S(d["ElecSetlCertChkcode"]) != "" && Center.S(d["ElecSetlCertChkcode"]) != chk) throw Center.Fail("电子结算凭证校验码不符");
                return new JObject
                {
                    ["data"] = new JObject
                    {
                        ["ElecSetlCertCode"] = Center.S(d["ElecSetlCertCode"]), ["ElecSetlCertNo"] = no, ["ElecSetlCertChkcode"] = chk,
                        ["ElecSetlCertType"] = (string)s[0]["kind"] == "IP" ? "02" : "01", ["CertSetlType"] = s[0]["clr_type"]?.ToString(),
                        ["RhredFlag"] = Convert.ToInt64(s[0]["vali_flag"]) == 1 ? "0" : "1", ["ReimFlag"] = "0",
                    },
                };
            };
        }
    }
}
