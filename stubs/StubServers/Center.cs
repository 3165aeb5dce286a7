// Stand-in for the national medical-insurance centre (a replacement under stubs/, not the real service).
// The library POSTs the infno messages that src/Helper/JsonHelper.setCenterInpar builds to interfaceinfo
// CenterURL (…/center) through src/Helper/InvokeRestCenter.cs, and reads {infcode, err_msg, output} as
// JsonHelper.parseCenterRtnValue does (infcode 0 = success; -1 with the reason in err_msg).
// Every answer is computed from the request and the state in SQLite (tables center_*); persons, their
// insurance records and balances, the treatment policy, the item directory and the dictionaries are
// seeded from data/center_persons.json, data/center_directory.json and data/center_dicts.json.
// 9102 answers the bytes of the file (application/octet-stream), or JSON when it fails.
// Other files add functions in their own Map methods: Center.Functions[infno] = (message, input) => output;
// a handler throws Center.Fail(reason) to answer infcode -1 with that reason.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServers
{
    public static partial class Center
    {
        /// <summary>infno -> handler(message, input) -> output</summary>
        public static readonly Dictionary<string, Func<JObject, JObject, JObject>> Functions = new();

        public class CenterException : Exception
        {
            public CenterException(string reason) : base(reason) { }
        }

        public static CenterException Fail(string reason) => new CenterException(reason);

        private static readonly object gate = new object();
        private static JObject policy, directory, dicts;
        private static int refmsg;

        // 金额字段（撤销时取负）
        private static readonly string[] MoneyFields =
        {
            "medfee_sumamt", "fulamt_ownpay_amt", "overlmt_selfpay", "preselfpay_amt", "inscp_scp_amt", "act_pay_dedc",
            "hifp_pay", "cvlserv_pay", "hifes_pay", "hifmi_pay", "hifob_pay", "maf_pay", "oth_pay",
            "fund_pay_sumamt", "psn_part_amt", "acct_pay", "psn_cash_pay", "hosp_part_amt", "acct_mulaid_pay",
            "crt_payb_lmt_amt", "fund_payamt",
        };

        public static void Map(WebApplication app)
        {
            Store.Exec(@"
CREATE TABLE IF NOT EXISTS center_seq (name TEXT PRIMARY KEY, val INTEGER);
CREATE TABLE IF NOT EXISTS center_person (psn_no TEXT PRIMARY KEY, certno TEXT, card_no TEXT, card_sn TEXT, ec_token TEXT, info TEXT);
CREATE TABLE IF NOT EXISTS center_insu (psn_no TEXT, insutype TEXT, balc REAL, info TEXT, PRIMARY KEY (psn_no, insutype));
CREATE TABLE IF NOT EXISTS center_sign (sign_no TEXT PRIMARY KEY, opter_no TEXT, mac TEXT, ip TEXT, fixmedins_code TEXT, sign_time TEXT);
CREATE TABLE IF NOT EXISTS center_visit (mdtrt_id TEXT PRIMARY KEY, psn_no TEXT, insutype TEXT, med_type TEXT, kind TEXT, ipt_otp_no TEXT,
  stas TEXT, vali_flag INTEGER, begntime TEXT, endtime TEXT, dise_codg TEXT, dise_name TEXT, insuplc_admdvs TEXT, fixmedins_code TEXT, info TEXT);
CREATE TABLE IF NOT EXISTS center_fee (mdtrt_id TEXT, feedetl_sn TEXT, chrg_bchno TEXT, psn_no TEXT, med_list_codg TEXT, medins_list_codg TEXT,
  cnt REAL, pric REAL, det_item_fee_sumamt REAL, fulamt_ownpay_amt REAL, overlmt_amt REAL, preselfpay_amt REAL, inscp_scp_amt REAL,
  fee_ocur_time TEXT, setl_id TEXT, PRIMARY KEY (mdtrt_id, feedetl_sn));
CREATE TABLE IF NOT EXISTS center_setl (setl_id TEXT PRIMARY KEY, mdtrt_id TEXT, psn_no TEXT, insutype TEXT, kind TEXT, clr_type TEXT,
  clr_optins TEXT, mid_setl_flag TEXT, setl_time TEXT, medfee_sumamt REAL, fund_pay_sumamt REAL, acct_pay REAL, psn_cash_pay REAL,
  vali_flag INTEGER, refd_setl_id TEXT, setlinfo TEXT, setldetail TEXT);
CREATE TABLE IF NOT EXISTS center_warn (jr_id TEXT PRIMARY KEY, warn_type TEXT, task_id TEXT, patn_id TEXT, mdtrt_id TEXT, rule_id TEXT,
  rule_name TEXT, vola_cont TEXT, vola_amt REAL, rx_id TEXT, dspo_way TEXT, dspo_way_rea TEXT, dspo_time TEXT);
CREATE TABLE IF NOT EXISTS center_file (file_qury_no TEXT PRIMARY KEY, filename TEXT, kind TEXT, infno TEXT, fixmedins_code TEXT,
  crte_time TEXT, content BLOB);");

            JObject seed = JObject.Parse(Store.ReadData("center_persons.json"));
            policy = (JObject)seed["policy"];
            directory = JObject.Parse(Store.ReadData("center_directory.json"));
            dicts = JObject.Parse(Store.ReadData("center_dicts.json"));
            foreach (JObject p in seed["persons"])
            {
                Store.Exec("INSERT OR IGNORE INTO center_person VALUES ($p, $c, $k, $s, $e, $i)", ("$p", S(p["psn_no"])), ("$c", S(p["certno"])),
                    ("$k", S(p["card_no"])), ("$s", S(p["card_sn"])), ("$e", S(p["ec_token"])), ("$i", p.ToString(Formatting.None)));
                foreach (JObject i in p["insuinfo"])
                    Store.Exec("INSERT OR IGNORE INTO center_insu VALUES ($p, $t, $b, $i)", ("$p", S(p["psn_no"])), ("$t", S(i["insutype"])),
                        ("$b", D(i["balc"])), ("$i", i.ToString(Formatting.None)));
            }

            Functions["9001"] = SignIn;
            Functions["1101"] = PersonInfo;
            Functions["Q002"] = WorkInjuryInfo;
            Functions["1161"] = ECVoucher;
            Functions["1901"] = DictQuery;
            foreach (string f in new[] { "1301", "1302", "1305", "1306", "1307" }) Functions[f] = DirectoryDownload;
            Functions["9101"] = FileUpload;
            Functions["2201"] = OutpatientRegister;
            Functions["2202"] = OutpatientRegisterCancel;
            Functions["2203"] = VisitInfo;
            Functions["2204"] = (m, i) => UploadFees(i, "OP");
            Functions["2205"] = OutpatientFeeCancel;
            Functions["2206"] = (m, i) => Settle(m, i, "OP", false);
            Functions["2207"] = (m, i) => Settle(m, i, "OP", true);
            Functions["2208"] = (m, i) => Reverse(i, "OP");
            Functions["2401"] = Admission;
            Functions["2402"] = Discharge;
            Functions["2403"] = AdmissionChange;
            Functions["2404"] = AdmissionCancel;
            Functions["2405"] = DischargeCancel;
            Functions["2301"] = (m, i) => UploadFees(i, "IP");
            Functions["2302"] = InpatientFeeCancel;
            Functions["2303"] = (m, i) => Settle(m, i, "IP", false);
            Functions["2304"] = (m, i) => Settle(m, i, "IP", true);
            Functions["2305"] = (m, i) => Reverse(i, "IP");
            Functions["3101"] = (m, i) => Analyse(i, "3101");
            Functions["3102"] = (m, i) => Analyse(i, "3102");
            Functions["3103"] = AnalysisFeedback;
            Functions["3201"] = Clearing;
            Functions["3602"] = ReconciliationFile;

            app.MapPost("/center", (RequestDelegate)Handle);
            app.MapPost("/center/{*rest}", (RequestDelegate)Handle);
        }

        private static async Task Handle(HttpContext ctx)
        {
            string body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
            JObject answer;
            try
            {
                JObject msg = JObject.Parse(body);
                string infno = S(msg["infno"]);
                if (infno == "" && msg["InData"] != null) infno = "1161";     // 电子凭证报文只有 InData
                JObject input = msg["input"] as JObject ?? new JObject();
                if (infno == "9102")
                {
                    byte[] file;
                    lock (gate) file = FileDownload(input);
                    ctx.Response.ContentType = "application/octet-stream";
                    await ctx.Response.Body.WriteAsync(file);
                    return;
                }
                if (!Functions.TryGetValue(infno, out var function)) throw Fail("不支持的交易编号：" + infno);
                JObject output;
                lock (gate) output = function(msg, input) ?? new JObject();
                answer = Reply(0, "", output);
                if (infno == "1161") answer["OutData"] = output;
            }
            catch (CenterException e)
            {
                answer = Reply(-1, e.Message, null);
            }
            catch (Exception e)
            {
                answer = Reply(-1, "医保中心处理异常：" + e.Message, null);
            }
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(answer.ToString(Formatting.None));
        }

        private static JObject Reply(int infcode, string errMsg, JObject output) => new JObject
        {
            ["infcode"] = infcode,
            ["inf_refmsgid"] = "CENTER" + DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref refmsg).ToString("D6"),
            ["refmsg_time"] = Now(),
            ["respond_time"] = Now(),
            ["enctype"] = "",
            ["signtype"] = "",
            ["cainfo"] = "",
            ["err_msg"] = errMsg,
            ["warn_msg"] = "",
            ["output"] = output,
        };

        #region helpers
        public static string S(JToken t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString();

        public static decimal D(JToken t) => S(t) == "" ? 0m : decimal.Parse(S(t), NumberStyles.Float, CultureInfo.InvariantCulture);

        public static decimal D(object dbValue) => dbValue == null ? 0m : Math.Round(Convert.ToDecimal(dbValue, CultureInfo.InvariantCulture), 2);

        public static decimal M(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);

        public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>input.data（对象）或 input 本身</summary>
        public static JObject Data(JObject input) => input["data"] as JObject ?? input;

        public static string Req(JObject jo, string name, string label)
        {
            string v = S(jo[name]);
            if (v == "") throw Fail(label + "（" + name + "）不能为空");
            return v;
        }

        /// <summary>前缀 + 日期 + 6位序号</summary>
        public static string NextId(string prefix)
        {
            Store.Exec("INSERT INTO center_seq VALUES ($n, 1) ON CONFLICT(name) DO UPDATE SET val = val + 1", ("$n", prefix));
            long val = (long)Store.Query("SELECT val FROM center_seq WHERE name = $n", ("$n", prefix))[0]["val"];
            return prefix + DateTime.Now.ToString("yyyyMMdd") + val.ToString("D6");
        }

        public static JObject Person(string psnNo)
        {
            var rows = Store.Query("SELECT info FROM center_person WHERE psn_no = $p", ("$p", psnNo));
            if (rows.Count == 0) throw Fail("人员编号不存在：" + psnNo);
            return JObject.Parse((string)rows[0]["info"]);
        }

        /// <summary>人员某险种的有效参保记录（info 带当前余额）</summary>
        public static JObject Insu(string psnNo, string insutype)
        {
            var rows = Store.Query("SELECT balc, info FROM center_insu WHERE psn_no = $p AND insutype = $t", ("$p", psnNo), ("$t", insutype));
            if (rows.Count == 0) throw Fail("该人员无险种" + insutype + "的参保信息");
            JObject info = JObject.Parse((string)rows[0]["info"]);
            if (S(info["psn_insu_stas"]) != "1") throw Fail("该人员险种" + insutype + "的参保状态不正常");
            info["balc"] = D(rows[0]["balc"]);
            return info;
        }

        private static JObject BaseInfo(JObject p)
        {
            DateTime brdy = DateTime.Parse(S(p["brdy"]), CultureInfo.InvariantCulture);
            int age = DateTime.Today.Year - brdy.Year - (DateTime.Today.DayOfYear < brdy.DayOfYear ? 1 : 0);
            return new JObject
            {
                ["psn_no"] = p["psn_no"], ["psn_cert_type"] = p["psn_cert_type"], ["certno"] = p["certno"], ["psn_name"] = p["psn_name"],
                ["gend"] = p["gend"], ["naty"] = p["naty"], ["brdy"] = p["brdy"], ["age"] = age,
            };
        }

        /// <summary>有效的就诊登记；无则“不存在有效的就诊登记信息”</summary>
        public static Dictionary<string, object> Visit(JObject d, string kind)
        {
            string id = S(d["mdtrt_id"]);
            var rows = Store.Query("SELECT * FROM center_visit WHERE mdtrt_id = $m AND vali_flag = 1", ("$m", id));
            if (rows.Count == 0) throw Fail("不存在有效的就诊登记信息，就诊ID：" + id);
            var v = rows[0];
            if (S(d["psn_no"]) != "" && S(d["psn_no"]) != (string)v["psn_no"]) throw Fail("就诊ID" + id + "与人员编号" + S(d["psn_no"]) + "不匹配");
            if ((string)v["kind"] != kind) throw Fail("就诊ID" + id + (kind == "IP" ? "不是住院就诊" : "不是门诊就诊"));
            return v;
        }

        /// <summary>就诊的有效结算（不含中途结算时 finalOnly）</summary>
        private static List<Dictionary<string, object>> ValidSettlements(string mdtrtId, bool finalOnly) =>
            Store.Query("SELECT * FROM center_setl WHERE mdtrt_id = $m AND vali_flag = 1 AND refd_setl_id IS NULL"
                + (finalOnly ? " AND mid_setl_flag <> '1'" : ""), ("$m", mdtrtId));

        private static JObject Item(string code) =>
            (JObject)directory["items"].FirstOrDefault(i => S(i["hilist_code"]) == code);
        #endregion

        #region 签到、人员信息、字典
        // 9001 签到
        private static JObject SignIn(JObject msg, JObject input)
        {
            JObject d = input["signIn"] as JObject ?? Data(input);
            string signNo = DateTime.Now.ToString("yyyyMMddHHmmss") + NextId("SG").Substring(10);
            string time = Now();
            Store.Exec("INSERT INTO center_sign VALUES ($s, $o, $m, $i, $f, $t)", ("$s", signNo), ("$o", S(d["opter_no"])), ("$m", S(d["mac"])),
                ("$i", S(d["ip"])), ("$f", S(msg["fixmedins_code"])), ("$t", time));
            return new JObject { ["signinoutb"] = new JObject { ["sign_time"] = time, ["sign_no"] = signNo } };
        }

        // 1101 人员信息获取：01 电子凭证令牌，02 身份证号，03 社会保障卡号（核对卡识别码）；无凭证类型时按证件号码
        private static JObject PersonInfo(JObject msg, JObject input)
        {
            JObject d = Data(input);
            string type = S(d["mdtrt_cert_type"]), no = S(d["mdtrt_cert_no"]);
            string column = type == "01" ? "ec_token" : type == "02" ? "certno" : type == "03" ? "card_no" : "";
            if (column == "")
            {
                column = "certno";
                no = S(d["certno"]);
            }
            if (no == "") throw Fail("就诊凭证编号不能为空");
            var rows = Store.Query("SELECT psn_no, card_sn FROM center_person WHERE " + column + " = $n", ("$n", no));
            if (rows.Count == 0) throw Fail("未查询到人员参保信息（凭证类型" + type + "，凭证编号" + no + "）");
            if (type == "03" && S(d["card_sn"]) != "" && S(d["card_sn"]) != (string)rows[0]["card_sn"]) throw Fail("卡识别码与社会保障卡号不符");
            JObject p = Person((string)rows[0]["psn_no"]);
            if (S(d["psn_name"]) != "" && S(d["psn_name"]) != S(p["psn_name"])) throw Fail("人员姓名与参保信息不符");
            JArray insuinfo = new JArray();
            foreach (var r in Store.Query("SELECT balc, info FROM center_insu WHERE psn_no = $p ORDER BY rowid", ("$p", S(p["psn_no"]))))
            {
                JObject i = JObject.Parse((string)r["info"]);
                i["balc"] = D(r["balc"]);
                insuinfo.Add(i);
            }
            return new JObject { ["baseinfo"] = BaseInfo(p), ["insuinfo"] = insuinfo, ["idetinfo"] = p["idetinfo"] ?? new JArray() };
        }

        // Q002 工伤人员信息
        private static JObject WorkInjuryInfo(JObject msg, JObject input)
        {
            JObject p = Person(Req(Data(input), "psn_no", "人员编号"));
            Insu(S(p["psn_no"]), "410");
            JArray gsxx = new JArray();
            foreach (JObject g in p["gsxx"] ?? new JArray())
            {
                JObject row = BaseInfo(p);
                row.Remove("age");
                row.Merge(g);
                gsxx.Add(row);
            }
            if (gsxx.Count == 0) throw Fail("未查询到该人员的工伤认定信息");
            return new JObject { ["gsxx"] = gsxx };
        }

        // 1161 电子凭证：读卡中间件 data/card.json 所示患者出示的电子凭证
        private static JObject ECVoucher(JObject msg, JObject input)
        {
            // This stub takes the token from data/card.json and ignores any voucher data in the
            // request, using InData only for orgId; a real voucher service identifies the patient
            // from the voucher that is presented.
            string token = S(JObject.Parse(Store.ReadData("card.json"))["ecToken"]);
            var rows = Store.Query("SELECT psn_no FROM center_person WHERE ec_token = $e", ("$e", token));
            if (token == "" || rows.Count == 0) throw Fail("未获取到有效的电子凭证");
            JObject p = Person((string)rows[0]["psn_no"]);
            JObject insu = (JObject)p["insuinfo"][0];
            return new JObject
            {
                ["code"] = "0",
                ["data"] = new JObject
                {
                    ["ecToken"] = token, ["idNo"] = p["certno"], ["userName"] = p["psn_name"], ["idType"] = "01",
                    ["insuOrg"] = insu["insuplc_admdvs"], ["orgId"] = S(msg["InData"]?["orgId"]),
                },
            };
        }

        // 1901 字典查询
        private static JObject DictQuery(JObject msg, JObject input)
        {
            string type = Req(Data(input), "type", "字典类型");
            JArray list = new JArray();
            int sort = 0;
            foreach (JArray e in dicts[type] as JArray ?? new JArray())
                list.Add(new JObject
                {
                    ["type"] = type, ["value"] = e[0], ["label"] = e[1], ["parent_value"] = "", ["sort"] = ++sort, ["vali_flag"] = "1",
                });
            return new JObject { ["list"] = list };
        }
        #endregion

        #region 目录与文件
        // 1301 西药中成药 / 1302 中药饮片 / 1305 医疗服务项目 / 1306 医用耗材 / 1307 疾病与诊断：
        // 生成 zip（<文件名去.zip>/<文件名去.zip>.txt，UTF-8，首行字段名，制表符分隔），返回文件查询号
        private static JObject DirectoryDownload(JObject msg, JObject input)
        {
            string infno = S(msg["infno"]);
            string ver = S(Data(input)["ver"]);
            string[] columns;
            IEnumerable<JToken> rows;
            if (infno == "1307")
            {
                columns = new[] { "dise_codg", "dise_name", "vali_flag", "ver" };
                rows = directory["diseases"];
            }
            else
            {
                string listType = infno == "1301" ? "101" : infno == "1302" ? "102" : infno == "1305" ? "201" : "301";
                columns = new[] { "hilist_code", "hilist_name", "spec", "unit", "list_type", "med_chrgitm_type", "chrg_item_lv",
                    "selfpay_prop", "pric_uplmt_amt", "vali_flag", "ver" };
                rows = directory["items"].Where(i => S(i["list_type"]) == listType);
            }
            StringBuilder txt = new StringBuilder(string.Join("\t", columns)).Append('\n');
            foreach (JToken r in rows.Where(r => string.CompareOrdinal(S(r["ver"]), ver) > 0))
                txt.Append(string.Join("\t", columns.Select(c => c == "vali_flag" ? "1" : S(r[c])))).Append('\n');

            string fileQuryNo = NextId("FQ");
            string name = infno + "_" + fileQuryNo;
            MemoryStream ms = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name + "/" + name + ".txt").Open(), new UTF8Encoding(false)))
                w.Write(txt.ToString());
            return SaveFile(fileQuryNo, name + ".zip", "download", infno, S(msg["fixmedins_code"]), ms.ToArray());
        }

        // 9101 文件上传：input.fsUploadIn {filename, fixmedins_code, in(Base64)}
        private static JObject FileUpload(JObject msg, JObject input)
        {
            JObject d = input["fsUploadIn"] as JObject ?? throw Fail("缺少文件上传信息fsUploadIn");
            string content = S(d["in"]);
            byte[] bytes;
            try { bytes = Convert.FromBase64String(content); }
            catch (FormatException) { bytes = Encoding.UTF8.GetBytes(content); }
            return SaveFile(NextId("FU"), Req(d, "filename", "文件名"), "upload", "9101", S(d["fixmedins_code"]), bytes);
        }

        private static JObject SaveFile(string fileQuryNo, string filename, string kind, string infno, string fixmedins, byte[] content)
        {
            Store.Exec("INSERT INTO center_file VALUES ($q, $n, $k, $i, $f, $t, $c)", ("$q", fileQuryNo), ("$n", filename), ("$k", kind),
                ("$i", infno), ("$f", fixmedins), ("$t", Now()), ("$c", content));
            return new JObject
            {
                ["file_qury_no"] = fileQuryNo, ["filename"] = filename,
                ["dld_endtime"] = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"),
            };
        }

        // 9102 文件下载：input.fsDownloadIn {file_qury_no, filename, fixmedins_code}
        private static byte[] FileDownload(JObject input)
        {
            JObject d = input["fsDownloadIn"] as JObject ?? throw Fail("缺少文件下载信息fsDownloadIn");
            var rows = Store.Query("SELECT filename, content FROM center_file WHERE file_qury_no = $q", ("$q", Req(d, "file_qury_no", "文件查询号")));
            if (rows.Count == 0) throw Fail("文件查询号不存在：" + S(d["file_qury_no"]));
            if (S(d["filename"]) != "" && S(d["filename"]) != (string)rows[0]["filename"]) throw Fail("文件名与文件查询号不符");
            return (byte[])rows[0]["content"];
        }
        #endregion

        #region 门诊
        // 2201 门诊挂号
        private static JObject OutpatientRegister(JObject msg, JObject input)
        {
            JObject d = Data(input);
            string psnNo = Req(d, "psn_no", "人员编号"), insutype = Req(d, "insutype", "险种类型"), ipt = Req(d, "ipt_otp_no", "门诊号");
            Person(psnNo);
            JObject insu = Insu(psnNo, insutype);
            if (Store.Query("SELECT 1 FROM center_visit WHERE kind = 'OP' AND vali_flag = 1 AND psn_no = $p AND ipt_otp_no = $i",
                ("$p", psnNo), ("$i", ipt)).Count > 0)
                throw Fail("该人员门诊号" + ipt + "已存在有效的挂号信息，不能重复挂号");
            string id = NextId("MD");
            Store.Exec("INSERT INTO center_visit VALUES ($m, $p, $t, '11', 'OP', $i, '1', 1, $b, NULL, '', '', $a, $f, $j)",
                ("$m", id), ("$p", psnNo), ("$t", insutype), ("$i", ipt), ("$b", S(d["begntime"]) == "" ? Now() : S(d["begntime"])),
                ("$a", S(insu["insuplc_admdvs"])), ("$f", S(msg["fixmedins_code"])), ("$j", input.ToString(Formatting.None)));
            return new JObject { ["data"] = new JObject { ["mdtrt_id"] = id, ["psn_no"] = psnNo, ["ipt_otp_no"] = ipt, ["exp_content"] = "" } };
        }

        // 2202 门诊挂号撤销
        private static JObject OutpatientRegisterCancel(JObject msg, JObject input)
        {
            var v = Visit(Data(input), "OP");
            if (ValidSettlements((string)v["mdtrt_id"], false).Count > 0) throw Fail("该就诊存在有效的结算信息，不能撤销挂号，请先撤销结算");
            Store.Exec("UPDATE center_visit SET vali_flag = 0 WHERE mdtrt_id = $m", ("$m", v["mdtrt_id"]));
            Store.Exec("DELETE FROM center_fee WHERE mdtrt_id = $m AND setl_id IS NULL", ("$m", v["mdtrt_id"]));
            return new JObject();
        }

        // 2203 门诊就诊信息上传
        private static JObject VisitInfo(JObject msg, JObject input)
        {
            JObject m = input["mdtrtinfo"] as JObject ?? throw Fail("缺少就诊信息mdtrtinfo");
            var v = Visit(m, "OP");
            Store.Exec("UPDATE center_visit SET med_type = $t, dise_codg = $c, dise_name = $n, info = $j WHERE mdtrt_id = $m",
                ("$t", S(m["med_type"]) == "" ? v["med_type"] : S(m["med_type"])), ("$c", S(m["dise_codg"])), ("$n", S(m["dise_name"])),
                ("$j", input.ToString(Formatting.None)), ("$m", v["mdtrt_id"]));
            return new JObject();
        }

        // 2205 门诊费用明细撤销（chrg_bchno 为空或 0000 时撤销该就诊全部未结算明细）
        private static JObject OutpatientFeeCancel(JObject msg, JObject input)
        {
            JObject d = Data(input);
            var v = Visit(d, "OP");
            string bch = S(d["chrg_bchno"]);
            string filter = bch == "" || bch == "0000" ? "" : " AND chrg_bchno = $b";
            CancelFees((string)v["mdtrt_id"], filter, ("$b", bch));
            return new JObject();
        }

        private static void CancelFees(string mdtrtId, string filter, (string, object) arg)
        {
            var settled = Store.Query("SELECT setl_id FROM center_fee WHERE mdtrt_id = $m AND setl_id IS NOT NULL" + filter, ("$m", mdtrtId), arg);
            if (settled.Count > 0) throw Fail("费用明细已结算，不能撤销，请先撤销结算（结算ID：" + settled[0]["setl_id"] + "）");
            Store.Exec("DELETE FROM center_fee WHERE mdtrt_id = $m" + filter, ("$m", mdtrtId), arg);
        }
        #endregion

        #region 费用明细上传（2204 门诊 / 2301 住院）
        private static JObject UploadFees(JObject input, string kind)
        {
            JArray lines = input["feedetail"] as JArray;
            if (lines == null || lines.Count == 0) throw Fail("费用明细（feedetail）不能为空");
            var rows = new List<(JObject line, JObject result)>();
            var seen = new HashSet<string>();
            foreach (JObject f in lines)
            {
                var v = Visit(f, kind);
                string sn = Req(f, "feedetl_sn", "费用明细流水号");
                if (!seen.Add(v["mdtrt_id"] + "|" + sn) || Store.Query("SELECT 1 FROM center_fee WHERE mdtrt_id = $m AND feedetl_sn = $s",
                    ("$m", v["mdtrt_id"]), ("$s", sn)).Count > 0)
                    throw Fail("费用明细流水号" + sn + "重复上传");
                string code = Req(f, "med_list_codg", "医疗目录编码");
                JObject item = Item(code) ?? throw Fail("费用明细" + sn + "的医疗目录编码" + code + "不在医保目录内");
                decimal cnt = D(f["cnt"]), pric = D(f["pric"]);
                decimal amt = S(f["det_item_fee_sumamt"]) == "" ? M(cnt * pric) : D(f["det_item_fee_sumamt"]);
                if (Math.Abs(M(cnt * pric) - amt) > 0.01m) throw Fail("费用明细" + sn + "的明细总额" + amt + "与数量×单价不符");
                rows.Add((f, Price(item, sn, cnt, pric, amt)));
            }
            JArray result = new JArray();
            foreach (var (f, r) in rows)
            {
                Store.Exec("INSERT INTO center_fee VALUES ($m, $s, $b, $p, $c, $h, $n, $r, $a, $fo, $ol, $ps, $in, $t, NULL)",
                    ("$m", S(f["mdtrt_id"])), ("$s", S(f["feedetl_sn"])), ("$b", S(f["chrg_bchno"])), ("$p", S(f["psn_no"])),
                    ("$c", S(f["med_list_codg"])), ("$h", S(f["medins_list_codg"])), ("$n", D(r["cnt"])), ("$r", D(r["pric"])),
                    ("$a", D(r["det_item_fee_sumamt"])), ("$fo", D(r["fulamt_ownpay_amt"])), ("$ol", D(r["overlmt_amt"])),
                    ("$ps", D(r["preselfpay_amt"])), ("$in", D(r["inscp_scp_amt"])), ("$t", S(f["fee_ocur_time"])));
                result.Add(r);
            }
            return new JObject { ["result"] = result };
        }

        /// <summary>按目录定价：丙类全自费；超限价部分自费；乙类按先行自付比例；其余为符合范围金额</summary>
        private static JObject Price(JObject item, string sn, decimal cnt, decimal pric, decimal amt)
        {
            string lv = S(item["chrg_item_lv"]);
            decimal uplmt = D(item["pric_uplmt_amt"]), prop = D(item["selfpay_prop"]);
            decimal fulamt = 0, overlmt = 0, preself = 0;
            if (lv == "03") fulamt = amt;
            else
            {
                if (uplmt > 0 && pric > uplmt) overlmt = M((pric - uplmt) * cnt);
                preself = M((amt - overlmt) * prop);
            }
            return new JObject
            {
                ["feedetl_sn"] = sn, ["det_item_fee_sumamt"] = amt, ["cnt"] = cnt, ["pric"] = pric, ["pric_uplmt_amt"] = uplmt,
                ["selfpay_prop"] = prop, ["fulamt_ownpay_amt"] = fulamt, ["overlmt_amt"] = overlmt, ["preselfpay_amt"] = preself,
                ["inscp_scp_amt"] = amt - fulamt - overlmt - preself, ["chrgitm_lv"] = lv, ["med_chrgitm_type"] = item["med_chrgitm_type"],
                ["bas_medn_flag"] = "0", ["hi_nego_drug_flag"] = "0", ["chld_medc_flag"] = "0", ["list_sp_item_flag"] = "0",
                ["lmt_used_flag"] = "0", ["drt_reim_flag"] = "0", ["memo"] = "",
            };
        }
        #endregion

        #region 结算（2206/2207 门诊，2303/2304 住院）与撤销（2208/2305）
        private static JObject Settle(JObject msg, JObject input, string kind, bool commit)
        {
            JObject d = Data(input);
            var v = Visit(d, kind);
            string mdtrtId = (string)v["mdtrt_id"], psnNo = (string)v["psn_no"];
            string insutype = S(d["insutype"]) == "" ? (string)v["insutype"] : S(d["insutype"]);
            JObject pol = policy[insutype] as JObject ?? throw Fail("险种" + insutype + "无待遇政策");
            JObject insu = Insu(psnNo, insutype);
            string bch = S(d["chrg_bchno"]);
            string filter = kind == "OP" && bch != "" && bch != "0000" ? " AND chrg_bchno = $b" : "";
            var fees = Store.Query("SELECT * FROM center_fee WHERE mdtrt_id = $m AND setl_id IS NULL" + filter, ("$m", mdtrtId), ("$b", bch));
            if (fees.Count == 0) throw Fail("未查询到待结算的费用明细，请先上传费用明细");
            decimal sum = fees.Sum(f => D(f["det_item_fee_sumamt"])), fulamt = fees.Sum(f => D(f["fulamt_ownpay_amt"]));
            decimal overlmt = fees.Sum(f => D(f["overlmt_amt"])), preself = fees.Sum(f => D(f["preselfpay_amt"]));
            decimal inscp = fees.Sum(f => D(f["inscp_scp_amt"]));
            if (S(d["medfee_sumamt"]) != "" && Math.Abs(D(d["medfee_sumamt"]) - sum) > 0.005m)
                throw Fail("医疗费总额" + S(d["medfee_sumamt"]) + "与已上传费用明细总额" + sum + "不符");
            string mid = S(d["mid_setl_flag"]) == "1" ? "1" : "0";
            if (commit && kind == "IP" && mid != "1" && (string)v["stas"] != "2") throw Fail("该就诊未办理出院登记，不能办理出院结算");

            JObject rule = (JObject)pol[kind == "OP" ? "op" : "ip"];
            decimal dedc = Math.Min(D(rule["dedc"]), inscp);
            decimal hifp = M((inscp - dedc) * D(rule["ratio"]));
            decimal part = sum - hifp;
            decimal balc = D(insu["balc"]);
            decimal acct = S(d["acct_used_flag"]) == "1" ? Math.Min(balc, part) : 0;
            JObject p = Person(psnNo);
            JObject setlinfo = BaseInfo(p);
            if (commit) setlinfo.AddFirst(new JProperty("setl_id", NextId("ST")));
            setlinfo["mdtrt_id"] = mdtrtId;
            setlinfo["insutype"] = insutype;
            setlinfo["psn_type"] = insu["psn_type"];
            setlinfo["cvlserv_flag"] = insu["cvlserv_flag"];
            setlinfo["setl_time"] = Now();
            setlinfo["mdtrt_cert_type"] = S(d["mdtrt_cert_type"]);
            setlinfo["med_type"] = S(d["med_type"]) == "" ? (string)v["med_type"] : S(d["med_type"]);
            setlinfo["medfee_sumamt"] = sum;
            setlinfo["fulamt_ownpay_amt"] = fulamt;
            setlinfo["overlmt_selfpay"] = overlmt;
            setlinfo["preselfpay_amt"] = preself;
            setlinfo["inscp_scp_amt"] = inscp;
            setlinfo["act_pay_dedc"] = dedc;
            setlinfo["hifp_pay"] = hifp;
            setlinfo["pool_prop_selfpay"] = D(rule["ratio"]);     // 统筹支付比例（比例，非金额）
            foreach (string f in new[] { "cvlserv_pay", "hifes_pay", "hifmi_pay", "hifob_pay", "maf_pay", "oth_pay" }) setlinfo[f] = 0m;
            setlinfo["fund_pay_sumamt"] = hifp;
            setlinfo["psn_part_amt"] = part;
            setlinfo["acct_pay"] = acct;
            setlinfo["psn_cash_pay"] = part - acct;
            setlinfo["hosp_part_amt"] = 0m;
            setlinfo["balc"] = balc - acct;
            setlinfo["acct_mulaid_pay"] = 0m;
            setlinfo["medins_setl_id"] = S(msg["msgid"]);
            setlinfo["clr_optins"] = insu["insuplc_admdvs"];
            setlinfo["clr_way"] = "1";
            setlinfo["clr_type"] = kind == "OP" ? "11" : "21";
            JArray setldetail = new JArray(new JObject
            {
                ["fund_pay_type"] = pol["fund_pay_type"], ["fund_pay_type_name"] = pol["fund_pay_type_name"], ["inscp_scp_amt"] = inscp - dedc,
                ["crt_payb_lmt_amt"] = inscp - dedc, ["fund_payamt"] = hifp,
                ["setl_proc_info"] = "起付线" + dedc + "，统筹支付比例" + D(rule["ratio"]),
            });
            if (commit)
            {
                string setlId = S(setlinfo["setl_id"]);
                Store.Exec("INSERT INTO center_setl VALUES ($s, $m, $p, $t, $k, $c, $o, $mid, $tm, $a, $f, $ac, $cs, 1, NULL, $si, $sd)",
                    ("$s", setlId), ("$m", mdtrtId), ("$p", psnNo), ("$t", insutype), ("$k", kind), ("$c", S(setlinfo["clr_type"])),
                    ("$o", S(setlinfo["clr_optins"])), ("$mid", mid), ("$tm", S(setlinfo["setl_time"])), ("$a", sum), ("$f", hifp),
                    ("$ac", acct), ("$cs", part - acct), ("$si", setlinfo.ToString(Formatting.None)), ("$sd", setldetail.ToString(Formatting.None)));
                Store.Exec("UPDATE center_fee SET setl_id = $s WHERE mdtrt_id = $m AND setl_id IS NULL" + filter, ("$s", setlId), ("$m", mdtrtId), ("$b", bch));
                Store.Exec("UPDATE center_insu SET balc = round(balc - $a, 2) WHERE psn_no = $p AND insutype = $t", ("$a", acct), ("$p", psnNo), ("$t", insutype));
            }
            return new JObject { ["setlinfo"] = setlinfo, ["setldetail"] = setldetail };
        }

        private static JObject Reverse(JObject input, string kind)
        {
            JObject d = Data(input);
            string setlId = Req(d, "setl_id", "结算ID");
            var rows = Store.Query("SELECT * FROM center_setl WHERE setl_id = $s AND refd_setl_id IS NULL", ("$s", setlId));
            if (rows.Count == 0) throw Fail("结算信息不存在，不能办理结算撤销业务（结算ID：" + setlId + "）");
            var s = rows[0];
            string mdtrtId = (string)s["mdtrt_id"], psnNo = (string)s["psn_no"], insutype = (string)s["insutype"];
            if (S(d["mdtrt_id"]) != "" && S(d["mdtrt_id"]) != mdtrtId) throw Fail("结算ID" + setlId + "与就诊ID" + S(d["mdtrt_id"]) + "不匹配");
            if ((string)s["kind"] != kind) throw Fail("结算ID" + setlId + (kind == "IP" ? "不是住院结算" : "不是门诊结算"));
            bool visitValid = Store.Query("SELECT 1 FROM center_visit WHERE mdtrt_id = $m AND vali_flag = 1", ("$m", mdtrtId)).Count > 0;
            if (Convert.ToInt32(s["vali_flag"]) != 1 || !visitValid) throw Fail("获取到的就诊信息为无效状态，不能办理结算撤销业务");

            decimal acct = D(s["acct_pay"]);
            Store.Exec("UPDATE center_insu SET balc = round(balc + $a, 2) WHERE psn_no = $p AND insutype = $t", ("$a", acct), ("$p", psnNo), ("$t", insutype));
            decimal balc = D(Store.Query("SELECT balc FROM center_insu WHERE psn_no = $p AND insutype = $t", ("$p", psnNo), ("$t", insutype))[0]["balc"]);
            JObject setlinfo = Negate(JObject.Parse((string)s["setlinfo"]));
            string newId = NextId("ST");
            setlinfo["setl_id"] = newId;
            setlinfo["setl_time"] = Now();
            setlinfo["balc"] = balc;
            JArray setldetail = JArray.Parse((string)s["setldetail"]);
            foreach (JObject x in setldetail) Negate(x);
            Store.Exec("UPDATE center_setl SET vali_flag = 0 WHERE setl_id = $s", ("$s", setlId));
            Store.Exec("INSERT INTO center_setl VALUES ($s, $m, $p, $t, $k, $c, $o, $mid, $tm, $a, $f, $ac, $cs, 0, $r, $si, $sd)",
                ("$s", newId), ("$m", mdtrtId), ("$p", psnNo), ("$t", insutype), ("$k", kind), ("$c", s["clr_type"]), ("$o", s["clr_optins"]),
                ("$mid", s["mid_setl_flag"]), ("$tm", S(setlinfo["setl_time"])), ("$a", -D(s["medfee_sumamt"])), ("$f", -D(s["fund_pay_sumamt"])),
                ("$ac", -acct), ("$cs", -D(s["psn_cash_pay"])), ("$r", setlId), ("$si", setlinfo.ToString(Formatting.None)),
                ("$sd", setldetail.ToString(Formatting.None)));
            Store.Exec("UPDATE center_fee SET setl_id = NULL WHERE setl_id = $s", ("$s", setlId));
            return new JObject { ["setlinfo"] = setlinfo, ["setldetail"] = setldetail };
        }

        private static JObject Negate(JObject jo)
        {
            foreach (string f in MoneyFields)
                if (jo[f] != null) jo[f] = -D(jo[f]);
            return jo;
        }
        #endregion

        #region 住院
        // 2401 入院办理
        private static JObject Admission(JObject msg, JObject input)
        {
            JObject m = input["mdtrtinfo"] as JObject ?? throw Fail("缺少就诊信息mdtrtinfo");
            string psnNo = Req(m, "psn_no", "人员编号"), insutype = Req(m, "insutype", "险种类型");
            Person(psnNo);
            JObject insu = Insu(psnNo, insutype);
            var open = Store.Query("SELECT mdtrt_id FROM center_visit v WHERE kind = 'IP' AND vali_flag = 1 AND psn_no = $p AND NOT EXISTS "
                + "(SELECT 1 FROM center_setl s WHERE s.mdtrt_id = v.mdtrt_id AND s.vali_flag = 1 AND s.refd_setl_id IS NULL AND s.mid_setl_flag <> '1')",
                ("$p", psnNo));
            if (open.Count > 0) throw Fail("该人员存在未结算的住院登记（就诊ID：" + open[0]["mdtrt_id"] + "），不能重复办理入院登记");
            string id = NextId("MD");
            Store.Exec("INSERT INTO center_visit VALUES ($m, $p, $t, $mt, 'IP', $i, '1', 1, $b, NULL, $c, $n, $a, $f, $j)",
                ("$m", id), ("$p", psnNo), ("$t", insutype), ("$mt", S(m["med_type"]) == "" ? "21" : S(m["med_type"])), ("$i", S(m["ipt_no"])),
                ("$b", S(m["begntime"]) == "" ? Now() : S(m["begntime"])), ("$c", S(m["dise_codg"])), ("$n", S(m["dise_name"])),
                ("$a", S(insu["insuplc_admdvs"])), ("$f", S(msg["fixmedins_code"])), ("$j", input.ToString(Formatting.None)));
            return new JObject { ["result"] = new JObject { ["mdtrt_id"] = id, ["psn_no"] = psnNo, ["ipt_otp_no"] = S(m["ipt_no"]) } };
        }

        // 2402 出院办理
        private static JObject Discharge(JObject msg, JObject input)
        {
            JObject m = input["dscginfo"] as JObject ?? throw Fail("缺少出院信息dscginfo");
            var v = Visit(m, "IP");
            if ((string)v["stas"] == "2") throw Fail("该就诊已办理出院登记");
            Store.Exec("UPDATE center_visit SET stas = '2', endtime = $e, dise_codg = $c, dise_name = $n WHERE mdtrt_id = $m",
                ("$e", S(m["endtime"]) == "" ? Now() : S(m["endtime"])), ("$c", S(m["dise_codg"]) == "" ? v["dise_codg"] : S(m["dise_codg"])),
                ("$n", S(m["dise_name"]) == "" ? v["dise_name"] : S(m["dise_name"])), ("$m", v["mdtrt_id"]));
            return new JObject();
        }

        // 2403 住院信息变更
        private static JObject AdmissionChange(JObject msg, JObject input)
        {
            JObject m = input["adminfo"] as JObject ?? throw Fail("缺少变更信息adminfo");
            var v = Visit(m, "IP");
            if (ValidSettlements((string)v["mdtrt_id"], true).Count > 0) throw Fail("该就诊已结算，不能变更住院信息");
            JObject info = JObject.Parse((string)v["info"]);
            ((JObject)info["mdtrtinfo"] ?? info).Merge(m);
            if (input["diseinfo"] != null) info["diseinfo"] = input["diseinfo"];
            Store.Exec("UPDATE center_visit SET med_type = $t, dise_codg = $c, dise_name = $n, begntime = $b, info = $j WHERE mdtrt_id = $m",
                ("$t", S(m["med_type"]) == "" ? v["med_type"] : S(m["med_type"])), ("$c", S(m["dise_codg"]) == "" ? v["dise_codg"] : S(m["dise_codg"])),
                ("$n", S(m["dise_name"]) == "" ? v["dise_name"] : S(m["dise_name"])), ("$b", S(m["begntime"]) == "" ? v["begntime"] : S(m["begntime"])),
                ("$j", info.ToString(Formatting.None)), ("$m", v["mdtrt_id"]));
            return new JObject();
        }

        // 2404 入院办理撤销
        private static JObject AdmissionCancel(JObject msg, JObject input)
        {
            var v = Visit(Data(input), "IP");
            if (ValidSettlements((string)v["mdtrt_id"], false).Count > 0) throw Fail("该就诊存在有效的结算信息，不能撤销入院登记");
            if ((string)v["stas"] == "2") throw Fail("该就诊已办理出院登记，请先撤销出院登记");
            Store.Exec("UPDATE center_visit SET vali_flag = 0 WHERE mdtrt_id = $m", ("$m", v["mdtrt_id"]));
            Store.Exec("DELETE FROM center_fee WHERE mdtrt_id = $m AND setl_id IS NULL", ("$m", v["mdtrt_id"]));
            return new JObject();
        }

        // 2405 出院撤销
        private static JObject DischargeCancel(JObject msg, JObject input)
        {
            var v = Visit(Data(input), "IP");
            if ((string)v["stas"] != "2") throw Fail("该就诊未办理出院登记，不能撤销出院");
            if (ValidSettlements((string)v["mdtrt_id"], true).Count > 0) throw Fail("该就诊存在有效的结算信息，不能撤销出院登记");
            Store.Exec("UPDATE center_visit SET stas = '1', endtime = NULL WHERE mdtrt_id = $m", ("$m", v["mdtrt_id"]));
            return new JObject();
        }

        // 2302 住院费用明细撤销：data[] {feedetl_sn（0000 全部）, mdtrt_id, psn_no}
        private static JObject InpatientFeeCancel(JObject msg, JObject input)
        {
            JArray lines = input["data"] as JArray ?? (input["data"] is JObject o ? new JArray(o) : throw Fail("缺少撤销明细data"));
            foreach (JObject x in lines)
            {
                var v = Visit(x, "IP");
                string sn = S(x["feedetl_sn"]);
                CancelFees((string)v["mdtrt_id"], sn == "" || sn == "0000" ? "" : " AND feedetl_sn = $s", ("$s", sn));
            }
            return new JObject();
        }
        #endregion

        #region 事前事中分析（3101/3102）、反馈（3103）
        // 规则 R001 项目不在医保目录内；R002 数量超过目录限定数量。3101 分析医嘱；3102 分析已上传的费用明细（无则医嘱）
        private static JObject Analyse(JObject input, string warnType)
        {
            JObject d = Data(input);
            JArray patients = d["patient_dtos"] as JArray ?? throw Fail("缺少患者信息patient_dtos");
            JArray result = new JArray();
            foreach (JObject pt in patients)
            {
                string patnId = S(pt["patn_id"]);
                foreach (JObject enc in pt["fsi_encounter_dtos"] as JArray ?? new JArray())
                {
                    string mdtrtId = S(enc["mdtrt_id"]);
                    var items = new List<(string rx, string code, string name, decimal cnt, decimal pric)>();
                    if (warnType == "3102")
                        foreach (var f in Store.Query("SELECT * FROM center_fee WHERE mdtrt_id = $m", ("$m", mdtrtId)))
                            items.Add(((string)f["feedetl_sn"], (string)f["med_list_codg"], S(Item((string)f["med_list_codg"])?["hilist_name"]),
                                D(f["cnt"]), D(f["pric"])));
                    if (items.Count == 0)
                        foreach (JObject o in enc["fsi_order_dtos"] as JArray ?? new JArray())
                            items.Add((S(o["rx_id"]), S(o["hilist_code"]), S(o["hilist_name"]), D(o["cnt"]), D(o["pric"])));
                    foreach (var g in items.Where(i => i.code != "").GroupBy(i => i.code))
                    {
                        JObject item = Item(g.Key);
                        decimal cnt = g.Sum(i => i.cnt);
                        string name = g.First().name;
                        if (item == null)
                            result.Add(Warn(d, warnType, patnId, mdtrtId, g.First().rx, "R001", "非医保目录项目",
                                name + "（" + g.Key + "）不在医保目录内", M(g.Sum(i => i.cnt * i.pric)), "2"));
                        else if (D(item["max_cnt"]) > 0 && cnt > D(item["max_cnt"]))
                            result.Add(Warn(d, warnType, patnId, mdtrtId, g.First().rx, "R002", "超限定数量",
                                name + "数量" + cnt + "超过限定数量" + D(item["max_cnt"]), M((cnt - D(item["max_cnt"])) * g.First().pric), "1"));
                    }
                }
            }
            return new JObject { ["result"] = result };
        }

        private static JObject Warn(JObject d, string warnType, string patnId, string mdtrtId, string rx, string ruleId, string ruleName,
            string cont, decimal amt, string sevDeg)
        {
            string jrId = NextId("JR");
            Store.Exec("INSERT INTO center_warn VALUES ($j, $w, $t, $p, $m, $r, $rn, $c, $a, $x, NULL, NULL, NULL)", ("$j", jrId), ("$w", warnType),
                ("$t", S(d["task_id"])), ("$p", patnId), ("$m", mdtrtId), ("$r", ruleId), ("$rn", ruleName), ("$c", cont), ("$a", amt), ("$x", rx));
            return new JObject
            {
                ["jr_id"] = jrId, ["rule_id"] = ruleId, ["rule_name"] = ruleName, ["patn_id"] = patnId, ["mdtrt_id"] = mdtrtId,
                ["vola_cont"] = cont, ["task_id"] = S(d["task_id"]), ["vola_bhvr_type"] = "1", ["vola_amt"] = amt, ["vola_amt_stas"] = "1",
                ["sev_deg"] = sevDeg,
                ["judge_result_detail_dtos"] = new JArray(new JObject
                {
                    ["jr_id"] = jrId, ["patn_id"] = patnId, ["mdtrt_id"] = mdtrtId, ["rx_id"] = rx, ["vola_item_type"] = "1", ["vola_amt"] = amt,
                }),
            };
        }

        // 3103 反馈：data.warns[] {warn_rslt_id, dspo_way, dspo_way_rea}；已反馈的违规结果不再接受反馈
        private static JObject AnalysisFeedback(JObject msg, JObject input)
        {
            JArray warns = Data(input)["warns"] as JArray ?? throw Fail("缺少反馈信息warns");
            foreach (JObject w in warns)
            {
                string jrId = Req(w, "warn_rslt_id", "违规结果ID");
                var warn = Store.Query("SELECT dspo_way FROM center_warn WHERE jr_id = $j", ("$j", jrId));
                if (warn.Count == 0) throw Fail("违规结果ID不存在：" + jrId);
                if (warn[0]["dspo_way"] != null) throw Fail("违规结果已反馈：" + jrId);
                Store.Exec("UPDATE center_warn SET dspo_way = $w, dspo_way_rea = $r, dspo_time = $t WHERE jr_id = $j",
                    ("$w", Req(w, "dspo_way", "处理方式")), ("$r", S(w["dspo_way_rea"])), ("$t", Now()), ("$j", jrId));
            }
            return new JObject();
        }
        #endregion

        #region 对账
        // 3201 结算对总账：机构上报的总额与中心有效结算（期间内，按险种/清算类别/清算机构）相比
        private static JObject Clearing(JObject msg, JObject input)
        {
            JObject d = Data(input);
            string begn = Req(d, "stmt_begndate", "对账开始日期"), end = Req(d, "stmt_enddate", "对账结束日期");
            string sql = "SELECT count(*) AS cnt, sum(medfee_sumamt) AS medfee, sum(fund_pay_sumamt) AS fund, sum(acct_pay) AS acct FROM center_setl "
                + "WHERE vali_flag = 1 AND refd_setl_id IS NULL AND substr(setl_time, 1, 10) BETWEEN $b AND $e";
            if (S(d["insutype"]) != "") sql += " AND insutype = $i";
            if (S(d["clr_type"]) != "") sql += " AND clr_type = $c";
            if (S(d["setl_optins"]) != "") sql += " AND clr_optins = $o";
            var r = Store.Query(sql, ("$b", begn.Substring(0, Math.Min(10, begn.Length))), ("$e", end.Substring(0, Math.Min(10, end.Length))),
                ("$i", S(d["insutype"])), ("$c", S(d["clr_type"])), ("$o", S(d["setl_optins"])))[0];
            decimal medfee = D(r["medfee"]), fund = D(r["fund"]), acct = D(r["acct"]);
            long cnt = (long)r["cnt"];
            bool same = Math.Abs(D(d["medfee_sumamt"]) - medfee) < 0.005m && Math.Abs(D(d["fund_pay_sumamt"]) - fund) < 0.005m
                && Math.Abs(D(d["acct_pay"]) - acct) < 0.005m && S(d["fixmedins_setl_cnt"]) == cnt.ToString();
            return new JObject
            {
                ["stmtinfo"] = new JObject
                {
                    ["setl_optins"] = S(d["setl_optins"]), ["stmt_rslt"] = same ? "0" : "1",
                    ["stmt_rslt_dscr"] = (same ? "对账一致" : "对账不一致") + "：中心医疗费总额" + medfee + "，基金支付总额" + fund + "，个人账户支付" + acct + "，结算笔数" + cnt,
                    ["medfee_sumamt"] = medfee, ["fund_pay_sumamt"] = fund, ["acct_pay"] = acct, ["fixmedins_setl_cnt"] = cnt,
                },
            };
        }

        // 3602 对账文件：data.exp_content.file_qury_no 指向 9101 上传的文件（文本或zip，每行 setl_id,medfee_sumamt,fund_pay_sumamt,acct_pay，制表符或逗号分隔）
        private static JObject ReconciliationFile(JObject msg, JObject input)
        {
            JToken exp = Data(input)["exp_content"];
            JObject expContent = exp is JObject eo ? eo : JObject.Parse(S(exp) == "" ? "{}" : S(exp));
            string no = Req(expContent, "file_qury_no", "文件查询号");
            var rows = Store.Query("SELECT content FROM center_file WHERE file_qury_no = $q AND kind = 'upload'", ("$q", no));
            if (rows.Count == 0) throw Fail("文件查询号不存在：" + no);
            byte[] bytes = (byte[])rows[0]["content"];
            string text;
            if (bytes.Length > 1 && bytes[0] == 'P' && bytes[1] == 'K')
                using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes)))
                using (StreamReader sr = new StreamReader(zip.Entries.First(e => e.Length > 0).Open(), Encoding.UTF8))
                    text = sr.ReadToEnd();
            else text = Encoding.UTF8.GetString(bytes);
            JArray detail = new JArray();
            foreach (string line in text.Split('\n').Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("setl_id")))
            {
                string[] f = line.Split('\t', ',');
                var s = Store.Query("SELECT * FROM center_setl WHERE setl_id = $s AND refd_setl_id IS NULL", ("$s", f[0].Trim()));
                string memo = s.Count == 0 ? "中心无此结算" : Convert.ToInt32(s[0]["vali_flag"]) != 1 ? "中心已撤销该结算" : "";
                string[] names = { "medfee_sumamt", "fund_pay_sumamt", "acct_pay" };
                for (int i = 1; memo == "" && i < f.Length && i <= names.Length; i++)
                    if (Math.Abs(D((JToken)f[i].Trim()) - D(s[0][names[i - 1]])) >= 0.005m) memo = names[i - 1] + "不一致，中心为" + D(s[0][names[i - 1]]);
                detail.Add(new JObject { ["setl_id"] = f[0].Trim(), ["stmt_rslt"] = memo == "" ? "0" : "1", ["memo"] = memo });
            }
            int diff = detail.Count(x => S(x["stmt_rslt"]) != "0");
            return new JObject
            {
                ["result"] = new JObject
                {
                    ["file_qury_no"] = no, ["totl_cnt"] = detail.Count, ["diff_cnt"] = diff, ["stmt_rslt"] = diff == 0 ? "0" : "1", ["detail"] = detail,
                },
            };
        }
        #endregion
    }
}
