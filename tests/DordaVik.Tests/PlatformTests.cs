/*
 * Checks convertHisFeeWithInsuCode against the platform stub. HIS fee lines are mapped to
 * insurance catalogue codes for the visit set in Global.pat, and one unmapped line makes the whole
 * call return -1.
 */
using DordaVik.Business;
using DordaVik.Variables;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVik.Tests
{
    /// <summary>
    /// MIIrisServices against the insurance platform replacement: HIS fees converted through the saved mapping.
    /// </summary>
    [Collection("servers")]
    public class PlatformTests
    {
        readonly MIIrisServices mis = new MIIrisServices();
        string msg;

        public PlatformTests()
        {
            // The platform address and hospital and interface ids are the only Global settings the
            // conversion needs here.
            Global.insuConfig.ip = ServerFixture.BaseUrl;
            Global.insuConfig.url = "insu";
            Global.inf.hospitalDr = 1;
            Global.inf.interfaceDr = 1;
        }

        static void Visit(int adm, string mdtrtID)
        {
            // The conversion copies mdtrtID from Global.pat onto every converted line.
            Global.pat = new Patients { adm_Dr = adm, mdtrtID = mdtrtID, psn_no = "P0001", name = "张三" };
        }

        [Fact]
        public void HisFeesConvertThroughTheMappingAndUnmatchedItemsAreNamed()
        {
            Visit(9103, "MD-9103");
            JObject his = JObject.Parse(@"{""data"":[{""feedetl_sn"":""F1"",""medins_list_codg"":""YP0001"",""medins_list_name"":""阿莫西林胶囊"",""det_item_fee_sumamt"":25}]}");
            Assert.Equal(0, mis.convertHisFeeWithInsuCode(his, out msg));
            JObject line = (JObject)JObject.Parse(msg)["data"][0];
            Assert.Equal("XJ01CAA040A001010100001", (string)line["med_list_codg"]);
            Assert.Equal("MD-9103", (string)line["mdtrt_id"]);
            Assert.Equal("Y", (string)line["validFlag"]);

            ((JArray)his["data"]).Add(JObject.Parse(@"{""feedetl_sn"":""F2"",""medins_list_codg"":""ZZ9999"",""medins_list_name"":""未对照项目""}"));
            Assert.Equal(-1, mis.convertHisFeeWithInsuCode(his, out msg));
            // The message names the unmapped item by code and name, and leaves out the mapped
            // YP0001.
            Assert.Contains("ZZ9999 未对照项目", msg);
            Assert.DoesNotContain("YP0001", msg);
        }
    }
}
