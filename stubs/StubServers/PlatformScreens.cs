// Replacement for the insurance platform's services behind the library's management screens
// (src/Forms: BasicData, HandleException, Clearing, SettlementChecklist, EcSettlCertMainForm); adds
// codes 09010071…09010077 (listed in src/Business/MIIrisServices.cs) to Platform.Handlers. Reads and
// writes the platform's tables (Platform.cs) and keeps the HIS charge items, seeded from the HIS fee
// lines in data/his_fees.json (the platform's copy of the HIS item dictionary).
using Newtonsoft.Json.Linq;

namespace StubServers
{
    public static class PlatformScreens
    {
        public static void Map(WebApplication app)
        {
            Store.Exec("CREATE TABLE IF NOT EXISTS BS_HisChargeItem(HisCode TEXT PRIMARY KEY, HisName TEXT, Spec TEXT, Pric REAL)");
            foreach (JObject f in JObject.Parse(Store.ReadData("his_fees.json"))["fees"])
                Store.Exec("INSERT OR IGNORE INTO BS_HisChargeItem VALUES($c, $n, $s, $p)", ("$c", S(f, "medins_list_codg")), ("$n", S(f, "medins_list_name")),
                    ("$s", S(f, "spec")), ("$p", (double)f["pric"]));
            Platform.Handlers["09010071"] = SaveDirectory;
            Platform.Handlers["09010072"] = p => Data(Rows(@"SELECT i.HisCode, i.HisName, i.Spec, i.Pric, m.InsuCode, m.InsuName FROM BS_HisChargeItem i
                LEFT JOIN BS_HisInsuMapping m ON m.HisCode=i.HisCode AND m.ValidFlag=1 AND m.Hospital_Dr=$h AND m.Interface_Dr=$i
                WHERE i.HisCode LIKE $k OR i.HisName LIKE $k ORDER BY i.HisCode", Hosp(P(p)).Append(("$k", "%" + S(P(p), "keyword") + "%")).ToArray()));
            Platform.Handlers["09010073"] = Unfinished;
            Platform.Handlers["09010074"] = SumSettlement;
            Platform.Handlers["09010075"] = SettlementList;
            Platform.Handlers["09010076"] = SettlementItems;
            Platform.Handlers["09010077"] = p => Data(Rows(@"SELECT PatName Name, SettlementID InvNo, substr(SettlementTime,1,10) PrintDate, substr(SettlementTime,12,8) PrintTime,
                Sumamt PatAmount, CASE AdmType WHEN 2 THEN '住院' ELSE '门诊' END AdmDesc, PersonNO PatDr, MdtrtID UpldBchno, '1' UploadFlag, UpdateTime UpdateDateTime
                FROM BS_MedInsuSettlement WHERE Hospital_Dr=$h AND Interface_Dr=$i AND BillType=1 AND substr(SettlementTime,1,10) BETWEEN $b AND $e ORDER BY ID",
                Hosp(P(p)).Append(("$b", S(P(p), "begndate"))).Append(("$e", S(P(p), "enddate"))).ToArray()));
        }

        static JObject P(JArray ps) => ps.Count > 0 && ps[0] is JObject o ? o : throw new Exception("params为空");
        static string S(JToken t, string path) => t?.SelectToken(path)?.ToString() ?? "";
        static JObject Data(JToken data) => new JObject { ["data"] = data };
        static JArray Rows(string sql, params (string, object)[] args) => new JArray(Store.Query(sql, args).Select(r => JObject.FromObject(r)));
        static (string, object)[] Hosp(JObject p) => new (string, object)[] { ("$h", S(p, "HospitalDr")), ("$i", S(p, "InterfaceDr")) };

        /// <summary>Directory rows downloaded from the centre (MedInsuDirectory fields); a code already held is replaced.</summary>
        static JObject SaveDirectory(JArray ps)
        {
            var columns = Store.Query("PRAGMA table_info(BS_MedInsuDirectory)").Select(c => (string)c["name"]).ToHashSet();
            int n = 0;
            foreach (JObject row in P(ps)["rows"] as JArray ?? throw new Exception("缺少目录rows"))
            {
                var v = row.Properties().Where(x => columns.Contains(x.Name)).ToList();
                if (S(row, "Code") == "") throw new Exception("目录行缺少医保编码(Code)：" + row.ToString(Newtonsoft.Json.Formatting.None));
                Store.Exec($"INSERT OR REPLACE INTO BS_MedInsuDirectory({string.Join(",", v.Select(x => x.Name))}) VALUES({string.Join(",", v.Select(x => "$" + x.Name))})",
                    v.Select(x => ("$" + x.Name, (object)((JValue)x.Value).Value)).ToArray());
                n++;
            }
            return new JObject { ["count"] = n };
        }

        /// <summary>
        /// Registrations and settlements of one day that the centre and the platform do not hold alike: from the platform's log of
        /// successful centre calls, those done at the centre but missing on the platform, and those reversed at the centre but still
        /// valid on the platform. Each row says which side still holds it (CenterValid, PlatformValid) and how the centre reverses it;
        /// a row the platform does not hold takes the admission from ipt_otp_no / chrg_bchno and the name from the centre's records.
        /// </summary>
        static JObject Unfinished(JArray ps)
        {
            JObject p = P(ps);
            var logs = Store.Query(@"SELECT InfNO, InParam, OutParam, LogTime FROM BS_MedInsuCenterLog WHERE Hospital_Dr=$h AND Interface_Dr=$i AND InfCode='0'
                AND substr(LogTime,1,10)=$d AND InfNO IN ('2201','2401','2207','2304','2202','2404','2208','2305') ORDER BY ID",
                Hosp(p).Append(("$d", S(p, "date"))).ToArray())
                .Select(l => (no: (string)l["InfNO"], inp: JObject.Parse((string)l["InParam"]), outp: JObject.Parse((string)l["OutParam"]), time: (string)l["LogTime"])).ToList();
            var cancelled = logs.Where(l => l.no is "2208" or "2305").ToDictionary(l => S(l.inp, "input.data.setl_id"), l => S(l.outp, "output.setlinfo.setl_id"));
            var regCancelled = logs.Where(l => l.no is "2202" or "2404").Select(l => S(l.inp, "input.data.mdtrt_id")).ToHashSet();
            JArray rows = new JArray();
            foreach (var l in logs)
            {
                bool setl = l.no is "2207" or "2304";
                bool reg = l.no is "2201" or "2401";
                if (!setl && !reg) continue;
                JToken d = l.inp.SelectToken("input.data") ?? l.inp.SelectToken("input.mdtrtinfo");
                string mdtrt = setl ? S(d, "mdtrt_id") : S(l.outp, "output.data.mdtrt_id") != "" ? S(l.outp, "output.data.mdtrt_id") : S(l.outp, "output.result.mdtrt_id");
                string setlID = setl ? S(l.outp, "output.setlinfo.setl_id") : "";
                var platform = setl
                    ? Store.Query("SELECT Adm_Dr, ValidFlag, PatName FROM BS_MedInsuSettlement WHERE Hospital_Dr=$h AND SettlementID=$s AND BillType=1", ("$h", S(p, "HospitalDr")), ("$s", setlID))
                    : Store.Query("SELECT Adm_Dr, ValidFlag, PatName FROM BS_MedInsuRegisterInfo WHERE Hospital_Dr=$h AND MdtrtID=$m ORDER BY ID DESC", ("$h", S(p, "HospitalDr")), ("$m", mdtrt));
                bool centerValid = setl ? !cancelled.ContainsKey(setlID) : !regCancelled.Contains(mdtrt);
                bool platformValid = platform.Count > 0 && Convert.ToInt64(platform[0]["ValidFlag"]) == 1;
                if (centerValid == platformValid) continue;
                string adm = platform.Count > 0 ? platform[0]["Adm_Dr"].ToString() : S(d, setl ? "chrg_bchno" : "ipt_otp_no");
                rows.Add(new JObject
                {
                    ["Business"] = (l.no is "2201" or "2207" ? "门诊" : "住院") + (setl ? "结算" : "登记"),
                    ["State"] = centerValid ? "中心已" + (setl ? "结算" : "登记") + "，医保平台无有效记录" : "中心已撤销，医保平台仍有效",
                    ["PatName"] = platform.Count > 0 ? platform[0]["PatName"]?.ToString() : CentreName(S(d, "psn_no")),
                    ["PersonNO"] = S(d, "psn_no"),
                    ["Adm_Dr"] = int.TryParse(adm.Split('-')[0], out int a) ? a : 0,     // 异地患者的 ipt_otp_no 为“就诊ID-时分”
                    ["AdmType"] = l.no is "2201" or "2207" ? 3 : 1,
                    ["MdtrtID"] = mdtrt,
                    ["SettlementID"] = setlID,
                    ["Amount"] = setl ? S(l.outp, "output.setlinfo.medfee_sumamt") : "",
                    ["insuplc_admdvs"] = S(l.inp, "insuplc_admdvs"),
                    ["CenterValid"] = centerValid ? 1 : 0,
                    ["PlatformValid"] = platformValid ? 1 : 0,
                    ["CancelInfNO"] = l.no switch { "2201" => "2202", "2401" => "2404", "2207" => "2208", _ => "2305" },
                    ["CancelID"] = setl && cancelled.TryGetValue(setlID, out string c) ? c : "",
                    ["LogTime"] = l.time,
                });
            }
            return Data(rows);
        }

        /// <summary>The person's name in the centre's records (center_person, Center.cs).</summary>
        static string CentreName(string psnNo)
        {
            var rows = Store.Query("SELECT info FROM center_person WHERE psn_no=$p", ("$p", psnNo));
            return rows.Count > 0 ? S(JObject.Parse((string)rows[0]["info"]), "psn_name") : "";
        }

        /// <summary>Totals of the valid settlements of a period, insurance type and clearing type, per clearing agency (3201 input names).</summary>
        static JObject SumSettlement(JArray ps)
        {
            JObject p = P(ps);
            return Data(Rows(@"SELECT ClearingOrgan setl_optins, COUNT(*) fixmedins_setl_cnt, ROUND(TOTAL(Sumamt),2) medfee_sumamt, ROUND(TOTAL(FundPaySumamt),2) fund_pay_sumamt,
                ROUND(TOTAL(AccountPay),2) acct_pay, ROUND(TOTAL(CashPay),2) psn_cash_pay FROM BS_MedInsuSettlement WHERE Hospital_Dr=$h AND Interface_Dr=$i
                AND BillType=1 AND ValidFlag=1 AND InsuranceType=$t AND ClearingType=$ct AND substr(SettlementTime,1,10) BETWEEN $b AND $e GROUP BY ClearingOrgan ORDER BY ClearingOrgan",
                Hosp(p).Concat(new (string, object)[] { ("$t", S(p, "insutype")), ("$ct", S(p, "clr_type")), ("$b", S(p, "begndate")), ("$e", S(p, "enddate")) }).ToArray()));
        }

        /// <summary>Valid settlements of an admission (Adm_Dr, and MdtrtID when given) or of a period.</summary>
        static JObject SettlementList(JArray ps)
        {
            JObject p = P(ps);
            bool byAdm = S(p, "Adm_Dr") != "";
            return Data(Rows(@"SELECT SettlementID, MdtrtID, Adm_Dr, PersonNO, PatName, InsuranceType, MedicalType, SettlementTime, Sumamt, FundPaySumamt, AccountPay, CashPay
                FROM BS_MedInsuSettlement WHERE Hospital_Dr=$h AND Interface_Dr=$i AND BillType=1 AND ValidFlag=1 AND "
                + (byAdm ? "Adm_Dr=$a AND ($m='' OR MdtrtID=$m)" : "substr(SettlementTime,1,10) BETWEEN $b AND $e") + " ORDER BY ID",
                Hosp(p).Concat(new (string, object)[] { ("$a", S(p, "Adm_Dr")), ("$m", S(p, "MdtrtID")), ("$b", S(p, "begndate")), ("$e", S(p, "enddate")) }).ToArray()));
        }

        /// <summary>One settlement and the fee lines uploaded for its visit.</summary>
        static JObject SettlementItems(JArray ps)
        {
            JObject p = P(ps);
            JArray s = Rows("SELECT * FROM BS_MedInsuSettlement WHERE Hospital_Dr=$h AND Interface_Dr=$i AND SettlementID=$s AND BillType=1",
                Hosp(p).Append(("$s", S(p, "SettlementID"))).ToArray());
            if (s.Count == 0) throw new Exception("未找到结算ID" + S(p, "SettlementID") + "的结算记录");
            return new JObject
            {
                ["settlement"] = s[0],
                ["items"] = Rows("SELECT InsuCode, InsuName, HisCode, HisName, Cnt, Pric, Sumamt, ChargeItemLevel FROM BS_MedInsuFee WHERE Hospital_Dr=$h AND MdtrtID=$m AND UploadFlag=1 ORDER BY ID",
                    ("$h", S(p, "HospitalDr")), ("$m", (string)s[0]["MdtrtID"])),
            };
        }
    }
}
