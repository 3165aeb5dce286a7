// Replacement for the hospital's insurance platform service (the middle layer between the library
// and the centre): POST /insu with {code, HospitalDr, InterfaceDr, params:[{...}], session};
// answers {errorCode, errorMessage, result}. One handler per service code (Handlers: code ->
// handler(params) -> result); other files add codes to Handlers from a [ModuleInitializer] in their
// own part of this partial class. Everything is kept in SQLite: sign records, registrations,
// patient insurance info, fee lines, settlements (BS_MedInsuSettlement, read by the SQL in
// InsuBusiness.cs through 09010047), settlement details, discharge audits, the centre-call log;
// seeded: interfaces and the HIS-item to insurance-item mapping (data/platform.json), and the
// centre's dictionaries and directory (data/center_dicts.json, data/center_directory.json).
// The codes are listed in src/Business/MIIrisServices.cs.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServers
{
    public static partial class Platform
    {
        public static readonly Dictionary<string, Func<JArray, JObject>> Handlers = new Dictionary<string, Func<JArray, JObject>>
        {
            ["09010001"] = SaveSign,
            ["09010002"] = QuerySign,
            ["09010010"] = p => Data(Rows("SELECT * FROM BS_MedInsuInterface WHERE ID=$i", ("$i", S(P(p), "interfaceDr")))),
            ["09010011"] = p => Data(Rows("SELECT ID, MainInterfaceDr FROM BS_MedInsuInterface WHERE ID=$i", ("$i", S(P(p), "interfaceDr")))),
            ["09010021"] = SaveCenterLog,
            ["09010030"] = SaveRegister,
            ["09010031"] = QueryRegister,
            ["09010032"] = CancelRegister,
            ["09010033"] = SavePatFullInsuInfo,
            ["09010034"] = SavePatCurInsuInfo,
            ["09010035"] = SaveDischargeAudit,
            ["09010040"] = InsertFee,
            ["09010041"] = UpdateFee,
            ["09010042"] = p => new JObject { ["count"] = Store.Exec("DELETE FROM BS_MedInsuFee WHERE " + Visit(P(p), out var a), a) },
            ["09010043"] = SumFee,
            ["09010044"] = SaveSettlement,
            ["09010045"] = SaveSettlementDetail,
            ["09010046"] = CancelSettlement,
            ["09010047"] = QuerySql,
            ["09010050"] = QueryDictionary,
            ["09010054"] = p => Named(P(p)["output"] as JObject ?? throw new Exception("缺少待转换的参保信息output"), "baseinfo", "insuinfo", "idetinfo"),
            ["09010056"] = p => new JObject { ["output"] = Named(P(p)["output"] as JObject ?? throw new Exception("缺少待转换的结算信息output"), "setlinfo", "setldetail") },
            ["09010060"] = QueryMapping,
            ["09010061"] = SaveMapping,
            ["09010062"] = p => Data(Rows("SELECT * FROM BS_MedInsuDirectory WHERE (Code LIKE $k OR Name LIKE $k) AND ($t='' OR HisType=$t) ORDER BY HisType, Code",
                ("$k", "%" + S(P(p), "keyword") + "%"), ("$t", S(P(p), "HisType")))),
        };

        static readonly JsonSerializerSettings Plain = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public static void Map(WebApplication app)
        {
            Store.Exec(@"
CREATE TABLE IF NOT EXISTS BS_MedInsuSignRecord(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, Interface_Dr INTEGER, SignNO TEXT,
  UserID TEXT, Mac TEXT, IP TEXT, SignDate TEXT, SignTime TEXT, SignOutFlag INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS BS_MedInsuInterface(ID INTEGER PRIMARY KEY, HospitalDr INTEGER, InterfaceNO TEXT, InterfaceID TEXT, InterfaceName TEXT,
  HospitalNO TEXT, HospitalName TEXT, AreaCode TEXT, UseFlag TEXT, InsuCurrencyCataLogue TEXT, MainInterfaceDr INTEGER);
CREATE TABLE IF NOT EXISTS BS_MedInsuRegisterInfo(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, Interface_Dr INTEGER, Adm_Dr INTEGER,
  MdtrtID TEXT, PersonNO TEXT, PatName TEXT, Type INTEGER, RegState INTEGER, ValidFlag INTEGER, MedicalType TEXT, InsuType TEXT,
  CertificateType TEXT, CertificateNO TEXT, InsuranceAreaCode TEXT, ExpContent TEXT, DiseasecCode TEXT, DiseasecName TEXT, BeginTime TEXT,
  DeptCode TEXT, DeptName TEXT, RegInfo TEXT, CenterRtn TEXT, MdtrtInfo TEXT, UpdateUserID TEXT, UpdateTime TEXT);
CREATE TABLE IF NOT EXISTS BS_MedInsuPatInfo(Hospital_Dr INTEGER, PersonNO TEXT, PatName TEXT, CertNO TEXT, Info TEXT, UpdateTime TEXT,
  PRIMARY KEY(Hospital_Dr, PersonNO));
CREATE TABLE IF NOT EXISTS BS_MedInsuPatCurInfo(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, Interface_Dr INTEGER, Adm_Dr INTEGER,
  PersonNO TEXT, PatName TEXT, CertNO TEXT, InsuType TEXT, PersonType TEXT, Balance REAL, InsuranceAreaCode TEXT, IdetType TEXT,
  BaseInfo TEXT, InsuInfo TEXT, IdetInfo TEXT, UpdateTime TEXT);
CREATE TABLE IF NOT EXISTS BS_MedInsuDischargeAudit(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, Interface_Dr INTEGER, Adm_Dr INTEGER,
  MdtrtID TEXT, PersonNO TEXT, AuditType INTEGER, NodeType INTEGER, State INTEGER, Content TEXT, UpdateUserID TEXT, UpdateTime TEXT);
CREATE TABLE IF NOT EXISTS BS_MedInsuFee(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, Interface_Dr INTEGER, Adm_Dr INTEGER,
  MdtrtID TEXT, PersonNO TEXT, FeedetlSN TEXT, HisCode TEXT, HisName TEXT, InsuCode TEXT, InsuName TEXT, Cnt REAL, Pric REAL, Sumamt REAL,
  FeeOcurTime TEXT, FullOwnPayAmount REAL DEFAULT 0, OverLimitAmount REAL DEFAULT 0, PreSelfPayAmount REAL DEFAULT 0,
  InScopeAmount REAL DEFAULT 0, ChargeItemLevel TEXT, SelfPayProp REAL, UploadFlag INTEGER DEFAULT 0, Detail TEXT, UpdateUserID TEXT, UpdateTime TEXT);
CREATE TABLE IF NOT EXISTS BS_MedInsuSettlement(ID INTEGER PRIMARY KEY AUTOINCREMENT, BillType INTEGER, ValidFlag INTEGER, Hospital_Dr INTEGER,
  Interface_Dr INTEGER, Adm_Dr INTEGER, AdmType INTEGER, MdtrtID TEXT, SettlementID TEXT, CancelSettlementID TEXT, PersonNO TEXT,
  PatName TEXT, CertNO TEXT, SpecialType TEXT, ExpContent TEXT, insuplc_admdvs TEXT, InsuranceType TEXT, MedicalType TEXT, PersonType TEXT,
  SettlementTime TEXT, Sumamt REAL, FullOwnPayAmount REAL, OverLimitAmount REAL, PreSelfPayAmount REAL, InScopeAmount REAL,
  DeductibleAmount REAL, FundPaySumamt REAL, HifpPay REAL, PersonPartAmount REAL, AccountPay REAL, CashPay REAL, HospPartAmount REAL,
  Balance REAL, ClearingOrgan TEXT, ClearingWay TEXT, ClearingType TEXT, BillID TEXT, RecordID TEXT, SetlInfo TEXT, UpdateUserID TEXT, UpdateTime TEXT);
CREATE TABLE IF NOT EXISTS BS_MedInsuSettlementDetail(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, SettlementID TEXT, ValidFlag INTEGER,
  FundPayType TEXT, FundPayTypeName TEXT, InScopeAmount REAL, CrtPaybLmtAmt REAL, FundPayAmount REAL, SetlProcInfo TEXT, UpdateTime TEXT);
CREATE TABLE IF NOT EXISTS BS_MedInsuCenterLog(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, Interface_Dr INTEGER, InfNO TEXT, MsgID TEXT,
  InfCode TEXT, PersonNO TEXT, UpdateUserID TEXT, InParam TEXT, OutParam TEXT, InParamPlain TEXT, OutParamPlain TEXT, LogTime TEXT);
CREATE TABLE IF NOT EXISTS BS_MedInsuDirectory(Code TEXT PRIMARY KEY, Name TEXT, HisType TEXT, HisTypeName TEXT, Specification TEXT,
  UnitOfValuation TEXT, ChargeItemType TEXT, ChargeItemLevel TEXT, ChargeItemLevelName TEXT, SelfPercent REAL, CeilingPrice REAL, VersionNO TEXT,
  ValidFlag TEXT DEFAULT '1');
CREATE TABLE IF NOT EXISTS BS_Dictionary(Type TEXT, Code TEXT, Name TEXT, PRIMARY KEY(Type, Code));
CREATE TABLE IF NOT EXISTS BS_HisInsuMapping(ID INTEGER PRIMARY KEY AUTOINCREMENT, Hospital_Dr INTEGER, Interface_Dr INTEGER, HisCode TEXT,
  HisName TEXT, InsuCode TEXT, InsuName TEXT, ValidFlag INTEGER, UpdateUserID TEXT, UpdateTime TEXT);");
            Seed();

            app.MapPost("/insu", async (HttpRequest req) =>
            {
                JObject answer = new JObject();
                try
                {
                    JObject msg = JsonConvert.DeserializeObject<JObject>(await new StreamReader(req.Body).ReadToEndAsync(), Plain);
                    string code = (string)msg["code"] ?? "";
                    if (!Handlers.TryGetValue(code, out var handler)) throw new Exception("医保平台不支持的服务编码：" + code);
                    JObject result = handler(msg["params"] as JArray ?? new JArray());
                    answer["errorCode"] = 0;
                    answer["errorMessage"] = "成功";
                    answer["result"] = result;
                }
                catch (Exception ex)
                {
                    answer["errorCode"] = -1;
                    answer["errorMessage"] = ex.Message;
                    answer["result"] = null;
                }
                return Results.Content(answer.ToString(Formatting.None), "application/json; charset=utf-8");
            });
        }

        /// <summary>Interfaces and item mappings from data/platform.json, dictionaries and the insurance directory from the centre's (once per state file).</summary>
        static void Seed()
        {
            if (Store.Query("SELECT 1 FROM BS_Dictionary LIMIT 1").Count > 0) return;
            JObject seed = JsonConvert.DeserializeObject<JObject>(Store.ReadData("platform.json"), Plain);
            foreach (JObject i in seed["interfaces"]) Insert("BS_MedInsuInterface", i.Properties().ToDictionary(x => x.Name, x => ((JValue)x.Value).Value));
            // 字典与中心一致：1901字典（type -> [[value, label]…]）和病种目录（dise）
            JObject dicts = JsonConvert.DeserializeObject<JObject>(Store.ReadData("center_dicts.json"), Plain);
            dicts["dise"] = new JArray(JObject.Parse(Store.ReadData("center_directory.json"))["diseases"].Select(d => new JArray(d["dise_codg"], d["dise_name"])));
            foreach (JProperty type in dicts.Properties().Where(t => t.Value is JArray))
                foreach (JArray c in type.Value)
                    Store.Exec("INSERT OR IGNORE INTO BS_Dictionary VALUES($t, $c, $n)", ("$t", type.Name), ("$c", (string)c[0]), ("$n", (string)c[1]));
            var names = Store.Query("SELECT Type, Code, Name FROM BS_Dictionary").ToDictionary(r => r["Type"] + "|" + r["Code"], r => (string)r["Name"]);
            foreach (JObject d in JObject.Parse(Store.ReadData("center_directory.json"))["items"])
                Insert("BS_MedInsuDirectory", new() { ["Code"] = S(d, "hilist_code"), ["Name"] = S(d, "hilist_name"), ["HisType"] = S(d, "list_type"),
                    ["HisTypeName"] = names.GetValueOrDefault("list_type|" + S(d, "list_type")), ["Specification"] = S(d, "spec"), ["UnitOfValuation"] = S(d, "unit"),
                    ["ChargeItemType"] = S(d, "med_chrgitm_type"), ["ChargeItemLevel"] = S(d, "chrg_item_lv"),
                    ["ChargeItemLevelName"] = names.GetValueOrDefault("chrg_item_lv|" + S(d, "chrg_item_lv")), ["SelfPercent"] = D(d, "selfpay_prop"),
                    ["CeilingPrice"] = D(d, "pric_uplmt_amt"), ["VersionNO"] = S(d, "ver") });
            foreach (JArray m in seed["mappings"])
                Insert("BS_HisInsuMapping", new() { ["Hospital_Dr"] = (long)m[0], ["Interface_Dr"] = (long)m[1], ["HisCode"] = (string)m[2],
                    ["HisName"] = (string)m[3], ["InsuCode"] = (string)m[4], ["InsuName"] = (string)m[5], ["ValidFlag"] = 1, ["UpdateTime"] = Now() });
        }

        #region 工具
        static JObject P(JArray ps) => ps.Count > 0 && ps[0] is JObject o ? o : throw new Exception("params为空");
        static string S(JToken t, string path) => t?.SelectToken(path)?.ToString() ?? "";
        static double D(JToken t, string path) => double.TryParse(S(t, path), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0;
        static string Json(JToken t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString(Formatting.None);
        static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        static string Money(double d) => Math.Round(d, 2).ToString("0.##", CultureInfo.InvariantCulture);
        static JObject Data(JToken data) => new JObject { ["data"] = data };
        static JArray Rows(string sql, params (string, object)[] args) => new JArray(Store.Query(sql, args).Select(r => JObject.FromObject(r)));

        static long Insert(string table, Dictionary<string, object> v) => Store.Use(con =>
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"INSERT INTO {table}({string.Join(",", v.Keys)}) VALUES({string.Join(",", v.Keys.Select(k => "$" + k))}); SELECT last_insert_rowid();";
            foreach (var kv in v) cmd.Parameters.AddWithValue("$" + kv.Key, kv.Value ?? DBNull.Value);
            return (long)cmd.ExecuteScalar();
        });

        /// <summary>The hospital/admission/visit a request names (Global.inf, Global.pat on the library side).</summary>
        static Dictionary<string, object> Keys(JObject p) => new()
        {
            ["Hospital_Dr"] = S(p, "HospitalDr"), ["Interface_Dr"] = S(p, "InterfaceDr"), ["Adm_Dr"] = S(p, "Adm_Dr"),
            ["MdtrtID"] = S(p, "MdtrtID"), ["PersonNO"] = S(p, "psn_no"),
        };

        /// <summary>WHERE clause for one admission of a hospital, narrowed to the visit when the visit id is given.</summary>
        static string Visit(JObject p, out (string, object)[] args)
        {
            if (S(p, "Adm_Dr") == "") throw new Exception("缺少就诊ID(Adm_Dr)");
            args = new (string, object)[] { ("$h", S(p, "HospitalDr")), ("$a", S(p, "Adm_Dr")), ("$m", S(p, "MdtrtID")) };
            return "Hospital_Dr=$h AND Adm_Dr=$a" + (S(p, "MdtrtID") == "" ? "" : " AND MdtrtID=$m");
        }

        /// <summary>Adds "&lt;field&gt;_name" beside every field whose name is a dictionary type, in the named parts of src.</summary>
        static JObject Named(JObject src, params string[] parts)
        {
            var dict = Store.Query("SELECT Type, Code, Name FROM BS_Dictionary").ToDictionary(r => r["Type"] + "|" + r["Code"], r => (string)r["Name"]);
            JObject result = new JObject();
            foreach (string part in parts)
            {
                JToken t = src[part]?.DeepClone() ?? new JObject();
                foreach (JObject o in t is JArray a ? a.OfType<JObject>() : new[] { t as JObject }.Where(x => x != null))
                    foreach (JProperty f in o.Properties().ToList())
                        if (dict.TryGetValue(f.Name + "|" + f.Value, out string name) && o[f.Name + "_name"] == null) o[f.Name + "_name"] = name;
                result[part] = t;
            }
            return result;
        }
        #endregion

        #region 签到
        static JObject SaveSign(JArray ps)
        {
            JObject p = P(ps);
            if (S(p, "signno") == "") throw new Exception("签到流水号为空");
            long id = Insert("BS_MedInsuSignRecord", new() { ["Hospital_Dr"] = S(p, "HospitalDr"), ["Interface_Dr"] = S(p, "InterfaceDr"),
                ["SignNO"] = S(p, "signno"), ["UserID"] = S(p, "UserID"), ["Mac"] = S(p, "mac"), ["IP"] = S(p, "ip"),
                ["SignDate"] = DateTime.Now.ToString("yyyy-MM-dd"), ["SignTime"] = Now(), ["SignOutFlag"] = 0 });
            return new JObject { ["ID"] = id };
        }

        /// <summary>Today's sign-ins not signed out of this workstation and operator, latest first.</summary>
        static JObject QuerySign(JArray ps)
        {
            JObject p = P(ps);
            return Data(Rows("SELECT * FROM BS_MedInsuSignRecord WHERE Hospital_Dr=$h AND Interface_Dr=$i AND UserID=$u AND Mac=$m AND SignDate=$d AND SignOutFlag=0 ORDER BY ID DESC",
                ("$h", S(p, "HospitalDr")), ("$i", S(p, "InterfaceDr")), ("$u", S(p, "UserID")), ("$m", S(p, "mac")), ("$d", DateTime.Now.ToString("yyyy-MM-dd"))));
        }
        #endregion

        static JObject SaveCenterLog(JArray ps)
        {
            JObject p = P(ps);
            long id = Insert("BS_MedInsuCenterLog", new() { ["Hospital_Dr"] = S(p, "HospitalDr"), ["Interface_Dr"] = S(p, "InterfaceDr"),
                ["InfNO"] = S(p, "inParam.infno"), ["MsgID"] = S(p, "inParam.msgid"), ["InfCode"] = S(p, "outParam.infcode"),
                ["PersonNO"] = S(p, "psn_no"), ["UpdateUserID"] = S(p, "updateUserID"), ["InParam"] = Json(p["inParam"]),
                ["OutParam"] = Json(p["outParam"]), ["InParamPlain"] = Json(p["inParamPlain"]), ["OutParamPlain"] = Json(p["outParamPlain"]), ["LogTime"] = Now() });
            return new JObject { ["ID"] = id };
        }

        #region 登记
        /// <summary>
        /// Inpatient (2401) or outpatient (2201 + 2203) registration: regInfo is the plain request, centerRtn the
        /// centre's answer with validflag/regstate/type added, mdtrtInfo the plain 2203 request (outpatient).
        /// </summary>
        static JObject SaveRegister(JArray ps)
        {
            JObject p = P(ps);
            JToken rtn = p["centerRtn"];
            string mdtrtID = S(rtn, "output.result.mdtrt_id") != "" ? S(rtn, "output.result.mdtrt_id") : S(rtn, "output.data.mdtrt_id");
            if (mdtrtID == "") throw new Exception("中心登记返回值中没有就诊ID(mdtrt_id)");
            JToken reg = p.SelectToken("regInfo.input.mdtrtinfo") ?? p.SelectToken("regInfo.input.data");
            JToken visit = p.SelectToken("mdtrtInfo.input.mdtrtinfo") ?? reg;
            if (Store.Query("SELECT 1 FROM BS_MedInsuRegisterInfo WHERE Hospital_Dr=$h AND MdtrtID=$m AND ValidFlag=1", ("$h", S(p, "HospitalDr")), ("$m", mdtrtID)).Count > 0)
                throw new Exception("就诊ID" + mdtrtID + "已有有效的登记记录");
            var v = Keys(p);
            v["MdtrtID"] = mdtrtID;
            v["PatName"] = S(p, "PatName");
            v["Type"] = S(rtn, "type");
            v["RegState"] = S(rtn, "regstate");
            v["ValidFlag"] = S(rtn, "validflag");
            v["MedicalType"] = S(visit, "med_type") != "" ? S(visit, "med_type") : S(reg, "med_type");
            v["InsuType"] = S(reg, "insutype");
            v["CertificateType"] = S(reg, "mdtrt_cert_type");
            v["CertificateNO"] = S(reg, "mdtrt_cert_no");
            v["InsuranceAreaCode"] = S(reg, "insuplc_admdvs") != "" ? S(reg, "insuplc_admdvs") : S(p, "insuplc_admdvs");
            v["ExpContent"] = S(p, "ExpContent");
            v["DiseasecCode"] = S(visit, "dise_codg");
            v["DiseasecName"] = S(visit, "dise_name");
            v["BeginTime"] = S(reg, "begntime");
            v["DeptCode"] = S(reg, "adm_dept_codg") != "" ? S(reg, "adm_dept_codg") : S(reg, "dept_code");
            v["DeptName"] = S(reg, "adm_dept_name") != "" ? S(reg, "adm_dept_name") : S(reg, "dept_name");
            v["RegInfo"] = Json(p["regInfo"]);
            v["CenterRtn"] = Json(rtn);
            v["MdtrtInfo"] = Json(p["mdtrtInfo"]);
            v["UpdateUserID"] = S(p, "UserID");
            v["UpdateTime"] = Now();
            return new JObject { ["ID"] = Insert("BS_MedInsuRegisterInfo", v), ["MdtrtID"] = mdtrtID };
        }

        /// <summary>
        /// The latest valid registration of the admission: of one Type (1 inpatient, 3 outpatient), or in one of
        /// the States (1/2 inpatient not settled/settled, 3/4 outpatient not settled/settled). data {} when none.
        /// </summary>
        static JObject QueryRegister(JArray ps)
        {
            JObject p = P(ps);
            string where = Visit(p, out var args) + " AND ValidFlag=1";
            if (p["States"] is JArray states)
                where += " AND (" + string.Join(" OR ", states.Select(s => (int)s).Select(s => $"(Type={(s <= 2 ? 1 : 3)} AND RegState={(s <= 2 ? s : s - 2)})").DefaultIfEmpty("0")) + ")";
            else
                where += " AND Type=" + (int)p["Type"];
            JArray rows = Rows("SELECT * FROM BS_MedInsuRegisterInfo WHERE " + where + " ORDER BY ID DESC LIMIT 1", args);
            return Data(rows.Count > 0 ? rows[0] : new JObject());
        }

        static JObject CancelRegister(JArray ps)
        {
            JObject p = P(ps);
            string where = Visit(p, out var args);
            int n = Store.Exec("UPDATE BS_MedInsuRegisterInfo SET ValidFlag=0, UpdateUserID=$u, UpdateTime=$t WHERE " + where + " AND ValidFlag=1 AND Type=" + (int)p["Type"],
                args.Append(("$u", S(p, "UserID"))).Append(("$t", Now())).ToArray());
            if (n == 0) throw new Exception("未找到就诊ID" + S(p, "Adm_Dr") + "的有效医保登记记录");
            return new JObject { ["count"] = n };
        }
        #endregion

        #region 参保信息、费用核查
        static JObject SavePatFullInsuInfo(JArray ps)
        {
            JObject p = P(ps);
            JToken b = p.SelectToken("output.baseinfo");
            if (S(b, "psn_no") == "") throw new Exception("参保信息中没有人员编号(psn_no)");
            Store.Exec("INSERT OR REPLACE INTO BS_MedInsuPatInfo VALUES($h, $p, $n, $c, $i, $t)", ("$h", S(p, "HospitalDr")), ("$p", S(b, "psn_no")),
                ("$n", S(b, "psn_name")), ("$c", S(b, "certno")), ("$i", Json(p["output"])), ("$t", Now()));
            return new JObject { ["psn_no"] = S(b, "psn_no") };
        }

        static JObject SavePatCurInsuInfo(JArray ps)
        {
            JObject p = P(ps);
            JToken b = p["baseinfo"], i = p["insuinfo"];
            var v = Keys(p);
            v.Remove("MdtrtID");
            v["PersonNO"] = S(b, "psn_no");
            v["PatName"] = S(b, "psn_name");
            v["CertNO"] = S(b, "certno");
            v["InsuType"] = S(i, "insutype");
            v["PersonType"] = S(i, "psn_type");
            v["Balance"] = D(i, "balc");
            v["InsuranceAreaCode"] = S(i, "insuplc_admdvs");
            v["IdetType"] = S(p, "idetinfo.psn_idet_type");
            v["BaseInfo"] = Json(b);
            v["InsuInfo"] = Json(i);
            v["IdetInfo"] = Json(p["idetinfo"]);
            v["UpdateTime"] = Now();
            return new JObject { ["ID"] = Insert("BS_MedInsuPatCurInfo", v) };
        }

        /// <summary>One discharge-audit record per visit, audit type and node; a new save replaces the old one.</summary>
        static JObject SaveDischargeAudit(JArray ps)
        {
            JObject p = P(ps);
            string where = Visit(p, out var args) + " AND AuditType=" + (int)p["AuditType"] + " AND NodeType=" + (int)p["NodeType"];
            Store.Exec("DELETE FROM BS_MedInsuDischargeAudit WHERE " + where, args);
            var v = Keys(p);
            v["AuditType"] = (int)p["AuditType"];
            v["NodeType"] = (int)p["NodeType"];
            v["State"] = (int)p["State"];
            v["Content"] = Json(p["content"]);
            v["UpdateUserID"] = S(p, "UserID");
            v["UpdateTime"] = Now();
            return new JObject { ["ID"] = Insert("BS_MedInsuDischargeAudit", v) };
        }
        #endregion

        #region 费用
        /// <summary>Fee lines as uploaded to the centre (2204/2301 feedetail); a line uploaded again replaces the old one.</summary>
        static JObject InsertFee(JArray ps)
        {
            JObject p = P(ps);
            if (S(p, "Adm_Dr") == "") throw new Exception("缺少就诊ID(Adm_Dr)");
            int n = 0;
            foreach (JObject f in p["fees"] as JArray ?? throw new Exception("缺少费用明细fees"))
            {
                Store.Exec("DELETE FROM BS_MedInsuFee WHERE Hospital_Dr=$h AND MdtrtID=$m AND FeedetlSN=$s",
                    ("$h", S(p, "HospitalDr")), ("$m", S(f, "mdtrt_id")), ("$s", S(f, "feedetl_sn")));
                var v = Keys(p);
                v["MdtrtID"] = S(f, "mdtrt_id") != "" ? S(f, "mdtrt_id") : S(p, "MdtrtID");
                v["FeedetlSN"] = S(f, "feedetl_sn");
                v["HisCode"] = S(f, "medins_list_codg");
                v["HisName"] = S(f, "medins_list_name");
                v["InsuCode"] = S(f, "med_list_codg");
                v["InsuName"] = S(f, "med_list_name");
                v["Cnt"] = D(f, "cnt");
                v["Pric"] = D(f, "pric");
                v["Sumamt"] = D(f, "det_item_fee_sumamt");
                v["FeeOcurTime"] = S(f, "fee_ocur_time");
                v["Detail"] = Json(f);
                v["UpdateUserID"] = S(p, "UserID");
                v["UpdateTime"] = Now();
                Insert("BS_MedInsuFee", v);
                n++;
            }
            return new JObject { ["count"] = n };
        }

        /// <summary>Writes the centre's pricing of each line (output.result of 2204/2301) back onto the saved lines.</summary>
        static JObject UpdateFee(JArray ps)
        {
            JObject p = P(ps);
            List<string> missing = new List<string>();
            foreach (JObject r in p["result"] as JArray ?? throw new Exception("缺少中心返回的明细result"))
            {
                int n = Store.Exec(@"UPDATE BS_MedInsuFee SET FullOwnPayAmount=$f, OverLimitAmount=$o, PreSelfPayAmount=$p, InScopeAmount=$i,
                    ChargeItemLevel=$l, SelfPayProp=$s, Sumamt=CASE WHEN $a='' THEN Sumamt ELSE $a END, UploadFlag=1, UpdateTime=$t
                    WHERE Hospital_Dr=$h AND Adm_Dr=$adm AND FeedetlSN=$sn",
                    ("$f", D(r, "fulamt_ownpay_amt")), ("$o", D(r, "overlmt_amt")), ("$p", D(r, "preselfpay_amt")), ("$i", D(r, "inscp_scp_amt")),
                    ("$l", S(r, "chrgitm_lv")), ("$s", D(r, "selfpay_prop")), ("$a", S(r, "det_item_fee_sumamt")), ("$t", Now()),
                    ("$h", S(p, "HospitalDr")), ("$adm", S(p, "Adm_Dr")), ("$sn", S(r, "feedetl_sn")));
                if (n == 0) missing.Add(S(r, "feedetl_sn"));
            }
            if (missing.Count > 0) throw new Exception("以下明细未在医保平台保存，无法回写：" + string.Join(",", missing));
            return new JObject { ["count"] = ((JArray)p["result"]).Count };
        }

        static JObject SumFee(JArray ps)
        {
            var r = Store.Query("SELECT TOTAL(Sumamt) s, TOTAL(FullOwnPayAmount) f, TOTAL(OverLimitAmount) o, TOTAL(PreSelfPayAmount) p, TOTAL(InScopeAmount) i, COUNT(*) n FROM BS_MedInsuFee WHERE "
                + Visit(P(ps), out var args), args)[0];
            return Data(new JObject
            {
                ["Sumamt"] = Money((double)r["s"]), ["FullOwnPayAmount"] = Money((double)r["f"]), ["OverLimitAmount"] = Money((double)r["o"]),
                ["PreSelfPayAmount"] = Money((double)r["p"]), ["InScopeAmount"] = Money((double)r["i"]), ["Count"] = (long)r["n"],
            });
        }
        #endregion

        #region 结算
        /// <summary>The centre's setlinfo (2207/2304) as a valid BillType 1 row; the registration becomes settled.</summary>
        static JObject SaveSettlement(JArray ps)
        {
            JObject p = P(ps);
            JToken s = p["setlinfo"];
            string setlID = S(s, "setl_id");
            if (setlID == "") throw new Exception("结算信息中没有结算ID(setl_id)");
            if (Store.Query("SELECT 1 FROM BS_MedInsuSettlement WHERE Hospital_Dr=$h AND SettlementID=$s AND BillType=1", ("$h", S(p, "HospitalDr")), ("$s", setlID)).Count > 0)
                throw new Exception("结算ID" + setlID + "已保存");
            var v = Keys(p);
            v["BillType"] = 1;
            v["ValidFlag"] = 1;
            v["AdmType"] = S(p, "AdmType");
            v["MdtrtID"] = S(s, "mdtrt_id");
            v["SettlementID"] = setlID;
            v["CancelSettlementID"] = "";
            v["PersonNO"] = S(s, "psn_no");
            v["PatName"] = S(s, "psn_name");
            v["CertNO"] = S(s, "certno");
            v["SpecialType"] = S(p, "SpecialType");
            v["ExpContent"] = S(p, "ExpContent");
            v["insuplc_admdvs"] = S(p, "insuplc_admdvs");
            v["InsuranceType"] = S(s, "insutype");
            v["MedicalType"] = S(s, "med_type");
            v["PersonType"] = S(s, "psn_type");
            v["SettlementTime"] = S(s, "setl_time") != "" ? S(s, "setl_time") : Now();
            foreach (var (col, field) in Amounts) v[col] = D(s, field);
            v["ClearingOrgan"] = S(s, "clr_optins");
            v["ClearingWay"] = S(s, "clr_way");
            v["ClearingType"] = S(s, "clr_type");
            v["BillID"] = S(p, "billID");
            v["RecordID"] = S(p, "recordID");
            v["SetlInfo"] = Json(s);
            v["UpdateUserID"] = S(p, "UserID");
            v["UpdateTime"] = Now();
            long id = Insert("BS_MedInsuSettlement", v);
            Store.Exec("UPDATE BS_MedInsuRegisterInfo SET RegState=2 WHERE Hospital_Dr=$h AND MdtrtID=$m AND ValidFlag=1", ("$h", S(p, "HospitalDr")), ("$m", S(s, "mdtrt_id")));
            return new JObject { ["ID"] = id, ["SettlementID"] = setlID };
        }

        static readonly (string, string)[] Amounts =
        {
            ("Sumamt", "medfee_sumamt"), ("FullOwnPayAmount", "fulamt_ownpay_amt"), ("OverLimitAmount", "overlmt_selfpay"),
            ("PreSelfPayAmount", "preselfpay_amt"), ("InScopeAmount", "inscp_scp_amt"), ("DeductibleAmount", "act_pay_dedc"),
            ("FundPaySumamt", "fund_pay_sumamt"), ("HifpPay", "hifp_pay"), ("PersonPartAmount", "psn_part_amt"), ("AccountPay", "acct_pay"),
            ("CashPay", "psn_cash_pay"), ("HospPartAmount", "hosp_part_amt"), ("Balance", "balc"),
        };

        static JObject SaveSettlementDetail(JArray ps)
        {
            JObject p = P(ps);
            if (S(p, "SettlementID") == "") throw new Exception("缺少结算ID");
            int n = 0;
            foreach (JObject d in p["setldetail"] as JArray ?? new JArray())
            {
                Insert("BS_MedInsuSettlementDetail", new() { ["Hospital_Dr"] = S(p, "HospitalDr"), ["SettlementID"] = S(p, "SettlementID"), ["ValidFlag"] = 1,
                    ["FundPayType"] = S(d, "fund_pay_type"), ["FundPayTypeName"] = S(d, "fund_pay_type_name"), ["InScopeAmount"] = D(d, "inscp_scp_amt"),
                    ["CrtPaybLmtAmt"] = D(d, "crt_payb_lmt_amt"), ["FundPayAmount"] = D(d, "fund_payamt"), ["SetlProcInfo"] = S(d, "setl_proc_info"), ["UpdateTime"] = Now() });
                n++;
            }
            return new JObject { ["count"] = n };
        }

        /// <summary>
        /// The valid settlement becomes ValidFlag 0 and a ValidFlag 0 / BillType -1 reversal row with negated amounts
        /// and the same SettlementID is added (CancelSettlementID = the centre's reversal id, or "YC" when forced).
        /// </summary>
        static JObject CancelSettlement(JArray ps)
        {
            JObject p = P(ps);
            var rows = Store.Query("SELECT * FROM BS_MedInsuSettlement WHERE Hospital_Dr=$h AND SettlementID=$s AND BillType=1 AND ValidFlag=1",
                ("$h", S(p, "HospitalDr")), ("$s", S(p, "SettlementID")));
            if (rows.Count == 0) throw new Exception("未找到结算ID" + S(p, "SettlementID") + "的有效结算记录");
            var v = rows[0];
            Store.Exec("UPDATE BS_MedInsuSettlement SET ValidFlag=0 WHERE ID=$id", ("$id", v["ID"]));
            Store.Exec("UPDATE BS_MedInsuSettlementDetail SET ValidFlag=0 WHERE Hospital_Dr=$h AND SettlementID=$s", ("$h", v["Hospital_Dr"]), ("$s", v["SettlementID"]));
            Store.Exec("UPDATE BS_MedInsuRegisterInfo SET RegState=1 WHERE Hospital_Dr=$h AND MdtrtID=$m AND ValidFlag=1", ("$h", v["Hospital_Dr"]), ("$m", v["MdtrtID"]));
            v.Remove("ID");
            foreach (var (col, _) in Amounts) if (col != "Balance") v[col] = -Convert.ToDouble(v[col] ?? 0.0);   // 余额不是发生额，不取反
            v["BillType"] = -1;
            v["ValidFlag"] = 0;
            v["CancelSettlementID"] = S(p, "CancelSettlementID");
            v["UpdateUserID"] = S(p, "UserID");
            v["UpdateTime"] = Now();
            return new JObject { ["ID"] = Insert("BS_MedInsuSettlement", v) };
        }

        /// <summary>Runs the SELECT the library sends ({sqlStr}); rows in data.</summary>
        static JObject QuerySql(JArray ps)
        {
            string sql = S(P(ps), "sqlStr").Trim().TrimEnd(';');
            if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) || sql.Contains(';')) throw new Exception("只允许一条SELECT语句：" + sql);
            return Data(Rows(sql));
        }
        #endregion

        #region 字典、对照
        /// <summary>Code/Name rows of one dictionary type (insutype, med_type, psn_setlway, dise, …).</summary>
        static JObject QueryDictionary(JArray ps)
        {
            string type = S(P(ps), "type");
            JArray rows = Rows("SELECT Code, Name FROM BS_Dictionary WHERE Type=$t ORDER BY rowid", ("$t", type));
            if (rows.Count == 0) throw new Exception("没有字典类型：" + type);
            return Data(rows);
        }

        /// <summary>Valid mappings of the interface, all or those of the given HIS codes.</summary>
        static JObject QueryMapping(JArray ps)
        {
            JObject p = P(ps);
            JArray rows = Rows("SELECT HisCode, HisName, InsuCode, InsuName, UpdateTime FROM BS_HisInsuMapping WHERE Hospital_Dr=$h AND Interface_Dr=$i AND ValidFlag=1 ORDER BY HisCode",
                ("$h", S(p, "HospitalDr")), ("$i", S(p, "InterfaceDr")));
            if (p["hisCodes"] is JArray codes)
                rows = new JArray(rows.Where(r => codes.Any(c => (string)c == (string)r["HisCode"])));
            return Data(rows);
        }

        /// <summary>Maps one HIS item to an insurance item; an older mapping of that HIS item stops being valid.</summary>
        static JObject SaveMapping(JArray ps)
        {
            JObject p = P(ps);
            if (S(p, "HisCode") == "" || S(p, "InsuCode") == "") throw new Exception("HIS项目编码和医保目录编码都不能为空");
            Store.Exec("UPDATE BS_HisInsuMapping SET ValidFlag=0 WHERE Hospital_Dr=$h AND Interface_Dr=$i AND HisCode=$c",
                ("$h", S(p, "HospitalDr")), ("$i", S(p, "InterfaceDr")), ("$c", S(p, "HisCode")));
            return new JObject { ["ID"] = Insert("BS_HisInsuMapping", new() { ["Hospital_Dr"] = S(p, "HospitalDr"), ["Interface_Dr"] = S(p, "InterfaceDr"),
                ["HisCode"] = S(p, "HisCode"), ["HisName"] = S(p, "HisName"), ["InsuCode"] = S(p, "InsuCode"), ["InsuName"] = S(p, "InsuName"),
                ["ValidFlag"] = 1, ["UpdateUserID"] = S(p, "UserID"), ["UpdateTime"] = Now() }) };
        }
        #endregion
    }
}
