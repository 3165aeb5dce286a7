using DordaVik.Business;
using DordaVik.Entity.WorkInjury.Response;
using DordaVik.Helper;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// CenterBusiness against the centre replacement: a refused cancellation answers the centre's reason; a Q002 reply reads into RespQ002.
    /// </summary>
    [Collection("servers")]
    public class CenterTests
    {
        private readonly CenterBusiness cBus = new CenterBusiness();

        public CenterTests()
        {
            Global.inf.centerURL = ServerFixture.BaseUrl + "/center";
            Global.inf.hospitalNO = "H11010100001";
            Global.curEvt.enabledDebug = false;
            Global.pat = new Patients { psn_no = "P0002", insuplc_admdvs = "110100", adm_Dr = 9201 };
        }

        [Fact]
        public void CancellationsOfMissingRecordsAnswerTheReason()
        {
            Global.pat.mdtrtID = "MD-NONE";
            string outParam;
            // InsuBusiness Z2C goes on with the local cancellation when the reason starts with this text
            Assert.Equal(-1, cBus.cancleRegister("2404", out outParam));
            Assert.StartsWith("不存在有效的就诊登记信息", outParam);
        }

        [Fact]
        public void WorkInjuryInfoReadsTheEmployerName()
        {
            JObject rtn = new InvokeHelper().invokeCenterService("Q002", JsonHelper.setCenterInpar("Q002", "{\"data\":{\"psn_no\":\"P0003\"}}"));
            Assert.Equal("北京示例建筑工程有限公司", JsonHelper.parseObject<RespQ002>(rtn, "output.gsxx[0]").emp_name);
        }
    }
}
