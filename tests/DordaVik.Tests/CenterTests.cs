using System;
using System.IO;
using DordaVik.Business;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// The centre stand-in through CenterBusiness and InvokeHelper: settlement and its reversal, refused
    /// cancellations, directory download.
    /// </summary>
    [Collection("servers")]
    public class CenterTests
    {
        private readonly InvokeHelper invoker = new InvokeHelper();
        private readonly CenterBusiness cBus = new CenterBusiness();

        public CenterTests()
        {
            Global.inf.centerURL = ServerFixture.BaseUrl + "/center";
            Global.inf.hospitalNO = "H11010100001";
            Global.curEvt.enabledDebug = false;
            Global.pat = new Patients { psn_no = "P0002", insuplc_admdvs = "110100", adm_Dr = 9201 };
        }

        private JObject Call(string infno, JObject data) =>
            invoker.invokeCenterService(infno, JsonHelper.setCenterInpar(infno, new JObject { ["data"] = data }));

        private decimal Balance() =>
            (decimal)Call("1101", new JObject { ["mdtrt_cert_type"] = "02", ["mdtrt_cert_no"] = "110102198505052341" })["output"]["insuinfo"][0]["balc"];

        private static JObject Fee(string mdtrtId, string sn, string code, decimal cnt, decimal pric) => new JObject
        {
            ["feedetl_sn"] = sn, ["mdtrt_id"] = mdtrtId, ["psn_no"] = "P0002", ["chrg_bchno"] = "9201", ["med_list_codg"] = code,
            ["cnt"] = cnt, ["pric"] = pric, ["det_item_fee_sumamt"] = cnt * pric,
        };

        [Fact]
        public void SettlementAddsUpAndItsReversalRestoresTheBalance()
        {
            decimal before = Balance();
            JObject reg = Call("2201", new JObject { ["psn_no"] = "P0002", ["insutype"] = "310", ["ipt_otp_no"] = "T" + DateTime.Now.Ticks });
            string mdtrtId = JsonHelper.getDestValue(reg, "output.data.mdtrt_id");
            JObject upload = invoker.invokeCenterService("2204", JsonHelper.setCenterInpar("2204", new JObject
            {
                ["feedetail"] = new JArray(Fee(mdtrtId, "F1", "XJ01DDA080A001010100002", 2, 18m), Fee(mdtrtId, "F2", "001101000010000", 1, 40m)),
            }));
            Assert.Equal(10m, (decimal)upload["output"]["result"][1]["overlmt_amt"]);

            JObject setl = Call("2207", new JObject
            {
                ["mdtrt_id"] = mdtrtId, ["psn_no"] = "P0002", ["chrg_bchno"] = "9201", ["medfee_sumamt"] = 76, ["acct_used_flag"] = "1", ["insutype"] = "310",
            });
            string msg;
            Assert.Equal(0, JsonHelper.parseCenterRtnValue(setl, out msg));
            JObject info = (JObject)setl["output"]["setlinfo"];
            Assert.Equal(76m, (decimal)info["medfee_sumamt"]);
            Assert.Equal(29.68m, (decimal)info["fund_pay_sumamt"]);        // (76 - 3.6 - 10 - 起付线20) × 70%
            Assert.Equal(76m, (decimal)info["fund_pay_sumamt"] + (decimal)info["psn_part_amt"]);
            Assert.Equal((decimal)info["psn_part_amt"], (decimal)info["acct_pay"] + (decimal)info["psn_cash_pay"]);
            Assert.Equal(before - (decimal)info["acct_pay"], Balance());

            Global.pat.mdtrtID = mdtrtId;
            Global.pat.settlID = (string)info["setl_id"];
            string outParam;
            Assert.Equal(0, cBus.cancleSettlement("2208", out outParam));
            string reversalID = JsonHelper.getDestValue(JObject.Parse(outParam), "output.setlinfo.setl_id");
            Assert.NotEqual("", reversalID);
            Assert.NotEqual(Global.pat.settlID, reversalID);
            Assert.Equal(before, Balance());
        }

        [Fact]
        public void CancellationsOfMissingRecordsAnswerTheReason()
        {
            Global.pat.mdtrtID = "MD-NONE";
            Global.pat.settlID = "ST-NONE";
            string outParam;
            Assert.Equal(-1, cBus.cancleSettlement("2208", out outParam));
            Assert.StartsWith("结算信息不存在", outParam);
            // InsuBusiness Z2C goes on with the local cancellation when the reason starts with this text
            Assert.Equal(-1, cBus.cancleRegister("2404", out outParam));
            Assert.StartsWith("不存在有效的就诊登记信息", outParam);
        }

        [Fact]
        public void DirectoryDownloadSavesTheZipOfTheDirectory()
        {
            Global.curEvt.path = Path.Combine(Path.GetTempPath(), "dordavik-center-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Global.curEvt.path);
            JObject rtn = cBus.DownDirecotry("1305", JsonHelper.setCenterInpar("1305", new JObject { ["data"] = new JObject { ["ver"] = "0" } }));
            string msg;
            Assert.Equal(0, JsonHelper.parseCenterRtnValue(rtn, out msg));
            JObject save = cBus.SaveFile(rtn, "");
            Assert.Equal(0, JsonHelper.parseIrisRtnValue(save, out msg));
            // HisMainBusiness.DownloadDirectory extracts it and takes the folder named after the file
            string dir = Path.Combine(Global.curEvt.path, "YBDLOAD");
            Assert.Equal(0, Common.tools.ExtractFile((string)save["filePath"], dir, out msg));
            string name = JsonHelper.getDestValue(rtn, "output.filename").Replace(".zip", "");
            Assert.Contains("001101000010000\t普通病房床位费", File.ReadAllText(Path.Combine(dir, name, name + ".txt")));
        }
    }
}
