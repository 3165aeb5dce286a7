// Replacement for the mobile-pay centre (医保移动支付) that src/Helper/InvokeHelper.invokeMPService
// reaches at MobilePay.url + /org/local/api/hos/…:
//   6201 uldFeeInfo       fee upload: prices the order (in-scope part, fund ratio by insutype, account up to
//                         the person's balance at the centre, cash for the rest), answers payOrdId and payToken, order state 1
//   6202 pay_order        pays the order of payOrdId/payToken/payAuthNo: settlement and visit ids, the account
//                         part debited from the centre's balance (center_insu, as 2207), state 6
//   6301 query_order_info the stored order; extData.setlinfo/setldetail (2207 shape) once paid
//   6203 refund_Order     refund of a paid order: refdType ALL (whole order, state 7) or HI (fund and
//                         account only, state 8); amounts must equal the order's; the account part is given back
//   6401 revoke_order     revoke of an unpaid order (state 12)
// Request {appId, encType, signType, timestamp, version, encData, signData}: decrypted and its
// signature checked with the hospital's public key (GmCrypto, data/keys.json "mobilePay"). Answer
// {code, success, message, appId, encType, signType, timestamp, version, encData, signData} signed with
// the centre's private key, or {code: -1, success: false, message} unencrypted. Orders live in mp_order.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServers
{
    public static class MobilePayCenter
    {
        class Refusal : Exception { public Refusal(string m) : base(m) { } }

        public static void Map(WebApplication app)
        {
            Store.Exec(@"CREATE TABLE IF NOT EXISTS mp_order (pay_ord_id TEXT PRIMARY KEY, pay_token TEXT, pay_auth_no TEXT, org_codg TEXT,
  med_org_ord TEXT, psn_no TEXT, psn_name TEXT, certno TEXT, insutype TEXT, med_type TEXT, insu_code TEXT, acct_used_flag TEXT,
  ord_stas TEXT, fee_sumamt REAL, fulamt_ownpay REAL, preselfpay REAL, inscp REAL, pool_prop REAL, fund_pay REAL, acct_pay REAL,
  cash_pay REAL, mdtrt_id TEXT, setl_id TEXT, hi_chrg_time TEXT, refd_sn TEXT, refd_type TEXT, refd_time TEXT, input TEXT, created TEXT, balc REAL)");
            var handlers = new Dictionary<string, Func<JObject, JObject>>
            {
                ["uldFeeInfo"] = Upload, ["pay_order"] = Pay, ["query_order_info"] = Query,
                ["refund_Order"] = Refund, ["revoke_order"] = Revoke,
            };
            app.MapPost("/mp/org/local/api/hos/{name}", async (HttpRequest r, string name) =>
            {
                JObject k = GmCrypto.Keys("mobilePay");
                string appId = (string)k["appId"], secret = (string)k["secretKey"];
                JObject answer;
                try
                {
                    if (!handlers.TryGetValue(name, out var handler)) throw new Refusal("移动支付中心不支持的接口：" + name);
                    JObject req = JObject.Parse(await new StreamReader(r.Body).ReadToEndAsync());
                    if ((string)req["appId"] != appId) throw new Refusal("appId无效");
                    string sign = (string)req["signData"];
                    JObject plain = (JObject)req.DeepClone();
                    plain.Remove("encData");
                    plain.Remove("signData");
                    JToken data;
                    try { data = GmCrypto.Parse(GmCrypto.Decrypt(GmCrypto.MessageKey(appId, secret), (string)req["encData"] ?? ""), false); }
                    catch (Exception) { throw new Refusal("encData解密失败"); }
                    plain["data"] = data;
                    if (string.IsNullOrEmpty(sign) || !GmCrypto.Verify(plain, secret, (string)k["hospitalPublicKey"], sign)) throw new Refusal("验签失败");
                    if (data is not JObject input) throw new Refusal("业务数据data应为对象");
                    if (S(input, "orgCodg") != HospitalNO()) throw new Refusal("定点医药机构编号(orgCodg)无效：" + S(input, "orgCodg"));
                    string text = handler(input).ToString(Formatting.None);
                    answer = new JObject
                    {
                        ["code"] = 0, ["success"] = true, ["message"] = "成功", ["appId"] = appId, ["encType"] = "SM4", ["signType"] = "SM2",
                        ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(), ["version"] = "1.0.0",
                    };
                    JObject signed = (JObject)answer.DeepClone();
                    signed["data"] = GmCrypto.Parse(text, true);
                    answer["encData"] = GmCrypto.Encrypt(GmCrypto.MessageKey(appId, secret), text);
                    answer["signData"] = GmCrypto.Sign(signed, secret, (string)k["centerPrivateKey"]);
                }
                catch (Exception ex)
                {
                    answer = new JObject { ["code"] = -1, ["success"] = false, ["message"] = ex is Refusal ? ex.Message : "移动支付中心异常：" + ex.Message };
                }
                return Results.Content(answer.ToString(Formatting.None), "application/json; charset=utf-8");
            });
        }

        static string HospitalNO() => (string)JObject.Parse(Store.ReadData("keys.json"))["hospitalNO"];
        static string S(JToken t, string path) => t?.SelectToken(path)?.ToString() ?? "";
        static decimal M(object v) => Math.Round(Convert.ToDecimal(v ?? 0.0, CultureInfo.InvariantCulture), 2);
        static decimal Amt(JToken t, string path) =>
            decimal.TryParse(S(t, path), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? Math.Round(d, 2) : 0m;
        static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        static string Required(JObject o, string name) => S(o, name) != "" ? S(o, name) : throw new Refusal("缺少" + name);

        static Dictionary<string, object> Order(JObject input)
        {
            var rows = Store.Query("SELECT * FROM mp_order WHERE pay_ord_id=$o", ("$o", Required(input, "payOrdId")));
            if (rows.Count == 0) throw new Refusal("支付订单不存在：" + S(input, "payOrdId"));
            if ((string)rows[0]["org_codg"] != S(input, "orgCodg")) throw new Refusal("支付订单不属于该机构");
            if (S(input, "payToken") != "" && S(input, "payToken") != (string)rows[0]["pay_token"]) throw new Refusal("payToken与订单不符");
            return rows[0];
        }

        /// <summary>人员该险种在医保中心的个人账户余额（center_insu，与2207/2208同表）。</summary>
        static decimal Balance(string psnNo, string insutype)
        {
            var rows = Store.Query("SELECT balc FROM center_insu WHERE psn_no=$p AND insutype=$t", ("$p", psnNo), ("$t", insutype));
            return rows.Count == 0 ? 0m : M(rows[0]["balc"]);
        }

        /// <summary>个人账户扣减（退款时取负归还），与2207/2208相同。</summary>
        static void Debit(string psnNo, string insutype, decimal amt) =>
            Store.Exec("UPDATE center_insu SET balc = round(balc - $a, 2) WHERE psn_no=$p AND insutype=$t", ("$a", amt), ("$p", psnNo), ("$t", insutype));

        static void SetState(string payOrdId, string state, params (string, object)[] more)
        {
            var args = more.Append(("$o", payOrdId)).Append(("$s", state)).ToArray();
            Store.Exec("UPDATE mp_order SET ord_stas=$s" + string.Concat(more.Select(m => ", " + m.Item1.TrimStart('$') + "=" + m.Item1)) + " WHERE pay_ord_id=$o", args);
        }

        /// <summary>6201：费用明细上传，计算统筹、个人账户与现金部分，生成支付订单。</summary>
        static JObject Upload(JObject input)
        {
            string payAuthNo = Required(input, "payAuthNo"), medOrgOrd = Required(input, "medOrgOrd");
            Required(input, "psnNo");
            if (input["feedetailList"] is not JArray lines || lines.Count == 0) throw new Refusal("费用明细(feedetailList)为空");
            if (Store.Query("SELECT 1 FROM mp_order WHERE org_codg=$c AND med_org_ord=$m AND ord_stas IN ('1','6')", ("$c", S(input, "orgCodg")), ("$m", medOrgOrd)).Count > 0)
                throw new Refusal("院内订单" + medOrgOrd + "已有未撤销的支付订单");
            decimal sum = 0, fulamt = 0, preself = 0;
            foreach (JToken l in lines)
            {
                if (S(l, "medListCodg") == "") throw new Refusal("费用明细" + S(l, "feedetlSn") + "缺少医保目录编码(medListCodg)");
                sum += Amt(l, "detItemFeeSumamt");
                fulamt += Amt(l, "fulamtOwnpayAmt");
                preself += Amt(l, "preselfpayAmt");
            }
            if (Amt(input, "medfeeSumamt") != sum) throw new Refusal("医疗费总额" + Amt(input, "medfeeSumamt") + "与明细合计" + sum + "不符");
            string insutype = S(input, "insutype");
            decimal prop = insutype == "310" ? 0.70m : insutype == "390" ? 0.50m : 0.60m;
            decimal inscp = sum - fulamt - preself, fund = Math.Round(inscp * prop, 2), part = sum - fund;
            decimal acct = S(input, "acctUsedFlag") == "1" ? Math.Min(Balance(S(input, "psnNo"), insutype), part) : 0m;
            int n = Store.Query("SELECT pay_ord_id FROM mp_order").Count + 1;
            string payOrdId = "ORD" + DateTime.Now.ToString("yyyyMMddHHmmss") + n.ToString("D6"), payToken = Guid.NewGuid().ToString("N").ToUpper();
            Store.Exec(@"INSERT INTO mp_order (pay_ord_id, pay_token, pay_auth_no, org_codg, med_org_ord, psn_no, psn_name, certno, insutype, med_type,
  insu_code, acct_used_flag, ord_stas, fee_sumamt, fulamt_ownpay, preselfpay, inscp, pool_prop, fund_pay, acct_pay, cash_pay, input, created)
  VALUES ($o, $t, $a, $c, $m, $p, $n, $id, $it, $mt, $ic, $af, '1', $sum, $ful, $pre, $in, $pp, $f, $ac, $cash, $input, $now)",
                ("$o", payOrdId), ("$t", payToken), ("$a", payAuthNo), ("$c", S(input, "orgCodg")), ("$m", medOrgOrd), ("$p", S(input, "psnNo")),
                ("$n", S(input, "userName")), ("$id", S(input, "idNo")), ("$it", insutype), ("$mt", S(input, "medType")), ("$ic", S(input, "insuCode")),
                ("$af", S(input, "acctUsedFlag")), ("$sum", sum), ("$ful", fulamt), ("$pre", preself), ("$in", inscp), ("$pp", prop), ("$f", fund),
                ("$ac", acct), ("$cash", part - acct), ("$input", input.ToString(Formatting.None)), ("$now", Now()));
            return Answer(Store.Query("SELECT * FROM mp_order WHERE pay_ord_id=$o", ("$o", payOrdId))[0]);
        }

        /// <summary>6202：支付下单，订单结算完成。</summary>
        static JObject Pay(JObject input)
        {
            var o = Order(input);
            if (Required(input, "payToken") != (string)o["pay_token"]) throw new Refusal("payToken与订单不符");
            if (Required(input, "payAuthNo") != (string)o["pay_auth_no"]) throw new Refusal("payAuthNo与订单授权不符");
            if ((string)o["ord_stas"] != "1") throw new Refusal("订单状态为" + o["ord_stas"] + "，不能支付");
            string id = ((string)o["pay_ord_id"]).Substring(3);
            decimal acct = M(o["acct_pay"]), balc = Balance((string)o["psn_no"], (string)o["insutype"]);
            if (acct > balc) throw new Refusal("个人账户余额" + balc + "不足支付" + acct);
            Debit((string)o["psn_no"], (string)o["insutype"], acct);
            SetState((string)o["pay_ord_id"], "6", ("$mdtrt_id", "MPM" + id), ("$setl_id", "MPS" + id), ("$hi_chrg_time", Now()), ("$balc", balc - acct));
            return Answer(Order(input));
        }

        /// <summary>6301：订单查询。</summary>
        static JObject Query(JObject input) => Answer(Order(input));

        /// <summary>6203：已结算订单退款。</summary>
        static JObject Refund(JObject input)
        {
            var o = Order(input);
            if ((string)o["ord_stas"] != "6") throw new Refusal("订单状态为" + o["ord_stas"] + "，不能退款");
            string sn = Required(input, "appRefdSn"), type = S(input, "refdType") == "" ? "ALL" : S(input, "refdType");
            if (Store.Query("SELECT 1 FROM mp_order WHERE refd_sn=$s", ("$s", sn)).Count > 0) throw new Refusal("退款流水号重复：" + sn);
            decimal fund = M(o["fund_pay"]), acct = M(o["acct_pay"]), cash = M(o["cash_pay"]);
            if (type != "ALL" && type != "HI") throw new Refusal("退款类型(refdType)无效：" + type);
            if (type == "HI") cash = 0;
            if (Amt(input, "fundRefdAmt") != fund || Amt(input, "psnAcctRefdAmt") != acct || Amt(input, "cashRefdAmt") != cash
                || Amt(input, "totlRefdAmt") != fund + acct + cash)
                throw new Refusal("退款金额与订单不符：应退统筹" + fund + "、个人账户" + acct + "、现金" + cash);
            Debit((string)o["psn_no"], (string)o["insutype"], -acct);
            SetState((string)o["pay_ord_id"], type == "ALL" ? "7" : "8", ("$refd_sn", sn), ("$refd_type", type), ("$refd_time", Now()),
                ("$balc", Balance((string)o["psn_no"], (string)o["insutype"])));
            JObject a = Answer(Order(input));
            a["appRefdSn"] = sn;
            a["trdSn"] = "RFD" + ((string)o["pay_ord_id"]).Substring(3);
            a["refStatus"] = "SUCC";
            return a;
        }

        /// <summary>6401：未结算订单撤销。</summary>
        static JObject Revoke(JObject input)
        {
            var o = Order(input);
            if ((string)o["ord_stas"] != "1") throw new Refusal("订单状态为" + o["ord_stas"] + "，不能撤销");
            string sn = Required(input, "appRefdSn");
            SetState((string)o["pay_ord_id"], "12", ("$refd_sn", sn), ("$refd_type", "REVOKE"), ("$refd_time", Now()));
            JObject a = Answer(Order(input));
            a["appRefdSn"] = sn;
            return a;
        }

        /// <summary>订单应答；结算后附 extData.setlinfo / setldetail（与2207结算信息同形）。</summary>
        static JObject Answer(Dictionary<string, object> o)
        {
            decimal sum = M(o["fee_sumamt"]), fund = M(o["fund_pay"]), acct = M(o["acct_pay"]), cash = M(o["cash_pay"]), inscp = M(o["inscp"]);
            var a = new JObject
            {
                ["payOrdId"] = (string)o["pay_ord_id"], ["payToken"] = (string)o["pay_token"], ["ordStas"] = (string)o["ord_stas"],
                ["medOrgOrd"] = (string)o["med_org_ord"], ["orgCodg"] = (string)o["org_codg"],
                ["feeSumamt"] = sum, ["ownPayAmt"] = cash, ["psnAcctPay"] = acct, ["fundPay"] = fund,
                ["hiChrgTime"] = (string)o["hi_chrg_time"] ?? "", ["hiDocSn"] = (string)o["setl_id"] ?? "", ["hiRgstSn"] = (string)o["mdtrt_id"] ?? "",
                ["traceTime"] = Now(),
            };
            if (o["setl_id"] == null) return a;
            string insutype = (string)o["insutype"];
            a["extData"] = new JObject
            {
                ["setlinfo"] = new JObject
                {
                    ["setl_id"] = (string)o["setl_id"], ["mdtrt_id"] = (string)o["mdtrt_id"], ["psn_no"] = (string)o["psn_no"],
                    ["psn_name"] = (string)o["psn_name"], ["psn_cert_type"] = "01", ["certno"] = (string)o["certno"], ["insutype"] = insutype,
                    ["med_type"] = (string)o["med_type"], ["setl_time"] = (string)o["hi_chrg_time"], ["medfee_sumamt"] = sum,
                    ["fulamt_ownpay_amt"] = M(o["fulamt_ownpay"]), ["overlmt_selfpay"] = 0m, ["preselfpay_amt"] = M(o["preselfpay"]),
                    ["inscp_scp_amt"] = inscp, ["act_pay_dedc"] = 0m, ["hifp_pay"] = fund, ["pool_prop_selfpay"] = M(o["pool_prop"]),
                    ["fund_pay_sumamt"] = fund, ["psn_part_amt"] = acct + cash, ["acct_pay"] = acct, ["psn_cash_pay"] = cash,
                    ["hosp_part_amt"] = 0m, ["balc"] = M(o["balc"]), ["acct_mulaid_pay"] = 0m, ["medins_setl_id"] = (string)o["med_org_ord"],
                    ["clr_optins"] = (string)o["insu_code"], ["clr_way"] = "1", ["clr_type"] = "11",
                },
                ["setldetail"] = new JArray(new JObject
                {
                    ["fund_pay_type"] = insutype + "100", ["fund_pay_type_name"] = insutype == "310" ? "职工基本医疗保险统筹基金" : "基本医疗保险统筹基金",
                    ["inscp_scp_amt"] = inscp, ["crt_payb_lmt_amt"] = 0m, ["fund_payamt"] = fund, ["setl_proc_info"] = "移动支付",
                }),
            };
            return a;
        }
    }
}
