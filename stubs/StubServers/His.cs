// Stand-in for the HIS service (the hospital information system is the host of the library).
// POST /his with {code, HospitalDr, InterfaceDr, params:[{...}], session}; answers
// {errorCode, errorMessage, result}. Patients, admissions, diagnoses and fee lines come from
// data/his_patients.json and data/his_fees.json; what the library tells the HIS (insurance
// registrations, pre-settlements, settlements and their cancellations) is kept in SQLite and
// every answer is computed from the seed and those records. Codes: see HisIrisServices.cs.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServers
{
    public static class His
    {
        static JsonArray patients;
        static JsonArray fees;
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        class Refusal : Exception { public Refusal(string m) : base(m) { } }

        public static void Map(WebApplication app)
        {
            patients = JsonNode.Parse(Store.ReadData("his_patients.json")).AsArray();
            fees = JsonNode.Parse(Store.ReadData("his_fees.json"))["fees"].AsArray();
            Store.Exec(@"CREATE TABLE IF NOT EXISTS his_insu_reg(id INTEGER PRIMARY KEY AUTOINCREMENT, adm_dr INTEGER, mdtrt_id TEXT,
                psn_no TEXT, insutype TEXT, med_type TEXT, insuplc_admdvs TEXT, dise_codg TEXT, valid INTEGER, reg_time TEXT, cancel_time TEXT);
                CREATE TABLE IF NOT EXISTS his_insu_setl(id INTEGER PRIMARY KEY AUTOINCREMENT, adm_dr INTEGER, kind TEXT, mdtrt_id TEXT,
                setl_id TEXT, bill_id TEXT, medfee_sumamt REAL, fund_pay_sumamt REAL, acct_pay REAL, psn_cash_pay REAL, valid INTEGER,
                content TEXT, time TEXT, cancel_time TEXT)");

            app.MapPost("/his", async (HttpRequest req) =>
            {
                JsonObject answer = new JsonObject();
                try
                {
                    string body = await new StreamReader(req.Body).ReadToEndAsync();
                    JsonObject msg = JsonNode.Parse(body).AsObject();
                    string code = (string)msg["code"];
                    JsonObject p = msg["params"] is JsonArray a && a.Count > 0 && a[0] is JsonObject o ? o : new JsonObject();
                    JsonObject result = code switch
                    {
                        "05020001" => PatBaseInfo(p),
                        "05020002" => Diagnoses(p),
                        "05020003" => FeeLines(p),
                        "05020004" => AnalysisInfo(p),
                        "05020005" => SaveRegister(p),
                        "05020006" => CancelRegister(p),
                        "05020007" => SavePreSettlement(p, "OP"),
                        "05020008" => SavePreSettlement(p, "IP"),
                        "05020009" => SaveSettlement(p, "OP"),
                        "05020010" => SaveSettlement(p, "IP"),
                        "05020011" => CancelSettlement(p),
                        _ => throw new Refusal("HIS不支持的服务代码：" + code),
                    };
                    answer["errorCode"] = 0;
                    answer["errorMessage"] = "成功";
                    answer["result"] = result;
                }
                catch (Exception ex)
                {
                    answer["errorCode"] = -1;
                    answer["errorMessage"] = ex is Refusal ? ex.Message : "HIS服务异常：" + ex.Message;
                    answer["result"] = null;
                }
                return Results.Content(answer.ToJsonString(Json), "application/json; charset=utf-8");
            });
        }

        static string S(JsonNode n) => n == null ? "" : n.ToString();

        static int AdmID(JsonObject p)
        {
            if (!int.TryParse(S(p["admID"]), out int adm)) throw new Refusal("缺少就诊ID(admID)");
            return adm;
        }

        /// <summary>The admission and its patient.</summary>
        static (JsonObject pat, JsonObject adm) Find(int admID)
        {
            foreach (JsonObject pat in patients)
                foreach (JsonObject adm in pat["admissions"].AsArray())
                    if ((int)adm["admID"] == admID) return (pat, adm);
            throw new Refusal("HIS中不存在就诊记录：" + admID);
        }

        static Dictionary<string, object> ValidReg(int admID) =>
            Store.Query("SELECT * FROM his_insu_reg WHERE adm_dr=$a AND valid=1", ("$a", admID)).FirstOrDefault();

        static decimal Amount(JsonNode n) => decimal.TryParse(S(n), out decimal d) ? d : 0m;

        static IEnumerable<JsonObject> Fees(int admID) => fees.Cast<JsonObject>().Where(f => (int)f["admID"] == admID);

        static JsonObject PatBaseInfo(JsonObject p)
        {
            var (pat, adm) = Find(AdmID(p));
            DateTime brdy = DateTime.Parse(S(pat["patBirthdate"]));
            int age = DateTime.Today.Year - brdy.Year - (DateTime.Today.DayOfYear < brdy.DayOfYear ? 1 : 0);
            return new JsonObject
            {
                ["admID"] = adm["admID"].DeepClone(), ["patientID"] = S(pat["patientID"]), ["psn_no"] = S(pat["psn_no"]),
                ["patName"] = S(pat["patName"]), ["patSex"] = S(pat["patSex"]), ["patBirthdate"] = S(pat["patBirthdate"]),
                ["Age"] = age.ToString(), ["naty"] = S(pat["naty"]), ["credCode"] = S(pat["credCode"]), ["credNo"] = S(pat["credNo"]),
            };
        }

        static JsonObject Diagnoses(JsonObject p)
        {
            var (pat, adm) = Find(AdmID(p));
            JsonArray diseinfo = new JsonArray();
            string mainCode = "", mainName = "";
            int mainRank = 0;
            foreach (JsonObject d in adm["diagnoses"].AsArray())
            {
                JsonObject item = d.DeepClone().AsObject();
                item["psn_no"] = S(pat["psn_no"]);
                item["diag_dept"] = S(adm["deptCode"]);
                item["dise_dor_no"] = S(adm["doctorCode"]);
                item["dise_dor_name"] = S(adm["doctorName"]);
                diseinfo.Add(item);
                // 出院主诊断：出院诊断的主诊断，没有时取入院诊断的，再没有取门诊诊断的
                int rank = Array.IndexOf(new[] { "OPD", "ADD", "DIS" }, S(d["diaTypeCode"])) + 1;
                if (S(d["maindiag_flag"]) == "1" && rank > mainRank)
                {
                    mainRank = rank;
                    mainCode = S(d["diag_code"]);
                    mainName = S(d["diag_name"]);
                }
            }
            return new JsonObject
            {
                ["diseinfo"] = diseinfo,
                ["mdtrtinfo"] = new JsonObject
                {
                    ["begntime"] = S(adm["begntime"]), ["atddr_no"] = S(adm["doctorCode"]), ["chfpdr_name"] = S(adm["doctorName"]),
                    ["adm_dept_codg"] = S(adm["deptCode"]), ["adm_dept_name"] = S(adm["deptName"]), ["adm_bed"] = S(adm["bed"]),
                    ["dscg_maindiag_code"] = mainCode, ["dscg_maindiag_name"] = mainName, ["main_cond_dscr"] = S(adm["mainCond"]),
                    ["birctrl_type"] = "", ["matn_type"] = "", ["coner_name"] = S(pat["coner_name"]), ["tel"] = S(pat["tel"]),
                    ["ipt_no"] = S(adm["admNo"]), ["medrcdno"] = S(adm["medrcdno"]), ["fpsc_no"] = "", ["latechb_flag"] = "0",
                    ["pret_flag"] = "0", ["dise_type_code"] = "0",
                },
            };
        }

        static readonly string[] FeeFields = { "feedetl_sn", "drord_no", "medins_list_codg", "medins_list_name", "spec", "cnt", "pric",
            "fee_ocur_time", "bilg_dept_codg", "bilg_dept_name", "bilg_dr_codg", "bilg_dr_name" };

        static JsonObject FeeLines(JsonObject p)
        {
            int admID = AdmID(p);
            var (pat, _) = Find(admID);
            JsonArray data = new JsonArray();
            foreach (JsonObject f in Fees(admID))
            {
                JsonObject line = new JsonObject { ["admID"] = admID, ["psn_no"] = S(pat["psn_no"]) };
                foreach (string k in FeeFields) line[k] = f[k].DeepClone();
                line["det_item_fee_sumamt"] = Math.Round(Amount(f["cnt"]) * Amount(f["pric"]), 2);
                data.Add(line);
            }
            return new JsonObject { ["data"] = data };
        }

        /// <summary>事前事中分析用的患者、就诊、诊断、医嘱信息（3101/3102 patient_dtos 的形状）。</summary>
        static JsonObject AnalysisInfo(JsonObject p)
        {
            int admID = AdmID(p);
            var (pat, adm) = Find(admID);
            var reg = ValidReg(admID);
            bool ip = S(adm["admType"]) == "I";
            JsonObject mdtrt = Diagnoses(p)["mdtrtinfo"].AsObject();
            JsonArray diags = new JsonArray();
            int srt = 0;
            // 住院就诊只报入院/出院诊断
            foreach (JsonObject d in adm["diagnoses"].AsArray().Cast<JsonObject>().Where(d => !ip || S(d["diaTypeCode"]) != "OPD"))
                diags.Add(new JsonObject
                {
                    ["dise_id"] = admID + "-" + (++srt), ["inout_dise_type"] = S(d["diaTypeCode"]) == "DIS" ? "2" : "1",
                    ["maindise_flag"] = S(d["maindiag_flag"]), ["dias_srt_no"] = srt.ToString(), ["dise_codg"] = S(d["diag_code"]),
                    ["dise_name"] = S(d["diag_name"]), ["dise_date"] = S(d["diag_time"]),
                });
            JsonArray orders = new JsonArray();
            decimal sum = 0;
            foreach (JsonObject f in Fees(admID))
            {
                decimal amt = Math.Round(Amount(f["cnt"]) * Amount(f["pric"]), 2);
                sum += amt;
                string his = S(f["medins_list_codg"]);
                orders.Add(new JsonObject
                {
                    ["rx_id"] = S(f["feedetl_sn"]), ["rxno"] = S(f["drord_no"]), ["long_drord_flag"] = "0",
                    ["hilist_type"] = his.StartsWith("YP") ? "11" : his.StartsWith("HC") ? "31" : "21",
                    ["hilist_code"] = S(f["hilist_code"]), ["hilist_name"] = S(f["hilist_name"]),
                    ["hosplist_code"] = his, ["hosplist_name"] = S(f["medins_list_name"]), ["spec"] = S(f["spec"]),
                    ["cnt"] = f["cnt"].DeepClone(), ["pric"] = f["pric"].DeepClone(), ["sumamt"] = amt,
                    ["ownpay_amt"] = 0, ["selfpay_amt"] = 0, ["drord_begn_date"] = S(f["fee_ocur_time"]),
                    ["drord_dept_codg"] = S(f["bilg_dept_codg"]), ["drord_dept_name"] = S(f["bilg_dept_name"]),
                    ["drord_dr_codg"] = S(f["bilg_dr_codg"]), ["drord_dr_name"] = S(f["bilg_dr_name"]), ["curr_drord_flag"] = "1",
                });
            }
            string mdtrtID = reg == null ? "" : (string)reg["mdtrt_id"];
            JsonObject encounter = new JsonObject
            {
                ["mdtrt_id"] = mdtrtID, ["bedno"] = S(adm["bed"]), ["adm_date"] = S(adm["begntime"]), ["dscg_date"] = "",
                ["dscg_main_dise_codg"] = S(mdtrt["dscg_maindiag_code"]), ["dscg_main_dise_name"] = S(mdtrt["dscg_maindiag_name"]),
                ["dr_codg"] = S(adm["doctorCode"]), ["adm_dept_codg"] = S(adm["deptCode"]), ["adm_dept_name"] = S(adm["deptName"]),
                ["dscg_dept_codg"] = S(adm["deptCode"]), ["dscg_dept_name"] = S(adm["deptName"]), ["med_mdtrt_type"] = ip ? "2" : "1",
                ["med_type"] = reg == null ? (ip ? "21" : "11") : (string)reg["med_type"],
                ["insutype"] = reg == null ? "" : (string)reg["insutype"], ["medfee_sumamt"] = sum,
                ["fsi_diagnose_dtos"] = diags, ["fsi_order_dtos"] = orders, ["fsi_operation_dtos"] = new JsonArray(),
            };
            return new JsonObject
            {
                ["patient_dtos"] = new JsonArray(new JsonObject
                {
                    ["patn_id"] = S(pat["psn_no"]), ["patn_name"] = S(pat["patName"]), ["gend"] = S(pat["patSex"]),
                    ["brdy"] = S(pat["patBirthdate"]), ["poolarea"] = reg == null ? "" : (string)reg["insuplc_admdvs"],
                    ["curr_mdtrt_id"] = mdtrtID, ["fsi_encounter_dtos"] = new JsonArray(encounter),
                }),
            };
        }

        static JsonObject SaveRegister(JsonObject p)
        {
            int admID = AdmID(p);
            var (pat, adm) = Find(admID);
            if (S(p["psn_no"]) != S(pat["psn_no"])) throw new Refusal("医保人员编号(" + S(p["psn_no"]) + ")与HIS患者(" + S(pat["psn_no"]) + ")不一致");
            if (S(p["mdtrt_id"]) == "") throw new Refusal("缺少医保就诊ID(mdtrt_id)");
            if (ValidReg(admID) != null) throw new Refusal("就诊" + admID + "已有有效的医保登记");
            Store.Exec("INSERT INTO his_insu_reg(adm_dr, mdtrt_id, psn_no, insutype, med_type, insuplc_admdvs, dise_codg, valid, reg_time) " +
                "VALUES($a, $m, $p, $i, $t, $d, $g, 1, $r)", ("$a", admID), ("$m", S(p["mdtrt_id"])), ("$p", S(p["psn_no"])),
                ("$i", S(p["insutype"])), ("$t", S(p["med_type"])), ("$d", S(p["insuplc_admdvs"])), ("$g", S(p["dise_codg"])),
                ("$r", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            return new JsonObject { ["admID"] = admID, ["mdtrt_id"] = S(p["mdtrt_id"]), ["admNo"] = S(adm["admNo"]) };
        }

        static JsonObject CancelRegister(JsonObject p)
        {
            int admID = AdmID(p);
            Find(admID);
            var reg = ValidReg(admID) ?? throw new Refusal("就诊" + admID + "没有有效的医保登记");
            if (S(p["mdtrt_id"]) != "" && S(p["mdtrt_id"]) != (string)reg["mdtrt_id"])
                throw new Refusal("医保就诊ID(" + S(p["mdtrt_id"]) + ")与HIS登记(" + reg["mdtrt_id"] + ")不一致");
            if (Store.Query("SELECT id FROM his_insu_setl WHERE adm_dr=$a AND kind LIKE '%SETL' AND valid=1", ("$a", admID)).Count > 0)
                throw new Refusal("就诊" + admID + "已医保结算，请先取消结算");
            Store.Exec("UPDATE his_insu_reg SET valid=0, cancel_time=$t WHERE id=$id", ("$t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("$id", reg["id"]));
            return new JsonObject { ["admID"] = admID, ["mdtrt_id"] = (string)reg["mdtrt_id"] };
        }

        /// <summary>住院就诊须有HIS医保登记且就诊ID一致。</summary>
        static void CheckIpReg(int admID, string mdtrtID)
        {
            var reg = ValidReg(admID) ?? throw new Refusal("就诊" + admID + "没有有效的医保登记");
            if (mdtrtID != (string)reg["mdtrt_id"]) throw new Refusal("结算的医保就诊ID(" + mdtrtID + ")与HIS登记(" + reg["mdtrt_id"] + ")不一致");
        }

        static long Record(int admID, string kind, JsonObject p, JsonObject setl)
        {
            return Store.Use(con =>
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = "INSERT INTO his_insu_setl(adm_dr, kind, mdtrt_id, setl_id, bill_id, medfee_sumamt, fund_pay_sumamt, acct_pay, " +
                    "psn_cash_pay, valid, content, time) VALUES($a, $k, $m, $s, $b, $f, $u, $c, $p, 1, $j, $t); SELECT last_insert_rowid();";
                foreach (var (n, v) in new (string, object)[] { ("$a", admID), ("$k", kind), ("$m", S(setl["mdtrt_id"])), ("$s", S(setl["setl_id"])),
                    ("$b", S(p["billID"])), ("$f", Amount(setl["medfee_sumamt"])), ("$u", Amount(setl["fund_pay_sumamt"])),
                    ("$c", Amount(setl["acct_pay"])), ("$p", Amount(setl["psn_cash_pay"])), ("$j", p.ToJsonString(Json)),
                    ("$t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) })
                    cmd.Parameters.AddWithValue(n, v);
                return (long)cmd.ExecuteScalar();
            });
        }

        static JsonObject Amounts(int admID, JsonObject setl) => new JsonObject
        {
            ["admID"] = admID, ["mdtrt_id"] = S(setl["mdtrt_id"]), ["medfee_sumamt"] = Amount(setl["medfee_sumamt"]),
            ["fund_pay_sumamt"] = Amount(setl["fund_pay_sumamt"]), ["acct_pay"] = Amount(setl["acct_pay"]),
            ["psn_cash_pay"] = Amount(setl["psn_cash_pay"]),
        };

        /// <summary>预结算：HIS记下本次预结算（替换该就诊之前的预结算），回个人现金应收。</summary>
        static JsonObject SavePreSettlement(JsonObject p, string type)
        {
            int admID = AdmID(p);
            Find(admID);
            JsonObject setl = p["setlinfo"] as JsonObject ?? throw new Refusal("缺少医保预结算信息(setlinfo)");
            if (type == "IP") CheckIpReg(admID, S(setl["mdtrt_id"]));
            Store.Exec("UPDATE his_insu_setl SET valid=0 WHERE adm_dr=$a AND kind=$k AND valid=1", ("$a", admID), ("$k", type + "PRE"));
            long id = Record(admID, type + "PRE", p, setl);
            JsonObject r = Amounts(admID, setl);
            r["hisPreSettlID"] = id;
            return r;
        }

        /// <summary>结算：HIS记下医保结算并生成HIS结算单号。结果中不带setl_id（由DLL再加）。</summary>
        static JsonObject SaveSettlement(JsonObject p, string type)
        {
            int admID = AdmID(p);
            Find(admID);
            JsonObject setl = p["setlinfo"] as JsonObject ?? throw new Refusal("缺少医保结算信息(setlinfo)");
            string setlID = S(setl["setl_id"]);
            if (setlID == "") throw new Refusal("缺少医保结算ID(setl_id)");
            if (type == "IP") CheckIpReg(admID, S(setl["mdtrt_id"]));
            if (Store.Query("SELECT id FROM his_insu_setl WHERE setl_id=$s AND kind LIKE '%SETL' AND valid=1", ("$s", setlID)).Count > 0)
                throw new Refusal("医保结算" + setlID + "已在HIS记录");
            long id = Record(admID, type + "SETL", p, setl);
            JsonObject r = Amounts(admID, setl);
            r["billID"] = S(p["billID"]);
            r["hisSettlID"] = "HJS" + id.ToString("D6");
            return r;
        }

        static JsonObject CancelSettlement(JsonObject p)
        {
            int admID = AdmID(p);
            Find(admID);
            string setlID = S(p["setl_id"]);
            var row = Store.Query("SELECT * FROM his_insu_setl WHERE adm_dr=$a AND kind LIKE '%SETL' AND valid=1 AND ($s='' OR setl_id=$s) ORDER BY id DESC",
                ("$a", admID), ("$s", setlID)).FirstOrDefault()
                ?? throw new Refusal("HIS中就诊" + admID + "没有有效的医保结算" + (setlID == "" ? "" : "(" + setlID + ")"));
            Store.Exec("UPDATE his_insu_setl SET valid=0, cancel_time=$t WHERE id=$id", ("$t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("$id", row["id"]));
            return new JsonObject { ["admID"] = admID, ["setl_id"] = (string)row["setl_id"], ["hisSettlID"] = "HJS" + ((long)row["id"]).ToString("D6") };
        }
    }
}
