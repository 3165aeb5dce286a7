/*
 * Dialog-driven steps for reading a patient's insurance card, registering a visit and opening
 * settlement and maintenance forms. Each public method except CallBack takes one object, casts it
 * to object[] and uses it as in/out slots: slot 0 gets 0 for success or -1 for failure or cancel,
 * and a JSON or message result goes to slot 1 (slot 2 in showPatInfo, slot 3 in uploadFee).
 * ReadCard and ReadCard_old show a card-choice dialog, call InvokeComCenter.Business with a method
 * code, and copy the parsed Resp1101 fields into the shared Global.pat record. The registration
 * methods fetch diagnoses through HisIrisServices, prefill an OutpatientRegistration dialog and,
 * on OK, build the JSON request returned through the slots. The certificate type and number they
 * write into that request are whatever the last card read stored in Global.pat.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DordaVik.Forms;
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Common;
using DordaVik.Variables;
using DordaVik.Entity;
using DordaVik.CardReaders;

namespace DordaVik.Business
{
    /// <summary>
    /// Every public method except CallBack takes a single object argument, the shape a
    /// ParameterizedThreadStart delegate accepts, and writes its outcome back into that argument
    /// rather than returning it.
    /// </summary>
    class STA
    {
        /// <summary>
        /// Delegate shape that matches CallBack: one error message in, nothing returned.
        /// </summary>
        public delegate void callBack(string errMsg);
        /// <summary>
        /// Service helpers created with each STA instance; hIS supplies the diagnoses that both
        /// registration methods read.
        /// </summary>
        private CenterBusiness cBus = new CenterBusiness();
        private HisMainBusiness hBus = new HisMainBusiness();
        private HisIrisServices hIS = new HisIrisServices();
        private MIIrisServices mIS = new MIIrisServices();
        /// <summary>
        /// ReadCard, ReadCard_IdentifyFace, ReadCard_old and showPatInfo each declare a local named
        /// invoker that hides this field inside that method.
        /// </summary>
        private InvokeHelper invoker = new InvokeHelper();
        private XmlHelper xmler = new XmlHelper();
        [STAThread]
        public void ReadCard(object o)
        {
            // Holds the middleware response text; it is what lands in slot 1 both when the call
            // fails and when it succeeds.
            string outParam = "";
            string methodCode = "";
            ChooseCard cc = new ChooseCard();
            try
            {
                // The handle looked up under "prBrowser" is wrapped as the dialog owner, so the
                // card choice opens modal to that window.
                IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                // Cancelling the choice ends the method with -1 and a cancel message in slot 1,
                // and the middleware is never called.
                if (cc.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                {
                    Global.pat.card.ecBizType = cc.businessType;
                }
                else
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = "收款员取消结算！";
                    return;
                }
                Global.pat.card.ecBizType = "01101";
                //这里不区分门诊和住院，统一调用这个方法
                if (Global.ssmp.cardType == "03")
                {
                    // Picks the middleware method from card type and pending business type: card
                    // type "03" gives "1402" for GetPatientInfo and "1401" otherwise; card type
                    // "02" gives "1403" only for GetPatientInfo; every other combination, for
                    // example "02" with any other business type, falls to "1401".
                    if (Global.pat.businessType == "GetPatientInfo") methodCode = "1402"; else methodCode = "1401";
                }
                else if (Global.ssmp.cardType == "02" && Global.pat.businessType == "GetPatientInfo")
                    methodCode = "1403";
                else
                    methodCode = "1401";
                InvokeComCenter invoker = new InvokeComCenter();

                // Request body for the middleware; both fields carry fixed values, and since
                // sInput is passed by ref the call can replace it.
                JObject cardInput = new JObject();
                cardInput.Add("akb020", "H00000000000");
                cardInput.Add("psnNo", "111111");
                string sInput = cardInput.ToString();
                // 通过中心返回结果
                if (invoker.Business(methodCode, ref sInput, ref outParam) != 0)//调用通讯服务中间件的入口
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = outParam;
                }
                else
                {
                    // A zero return from Business is not enough on its own; the response's code
                    // field is checked next, and the value that counts as success depends on
                    // whether data.insuplcAdmdvs came back filled.
                    string code = JsonHelper.getDestValue(JObject.Parse(outParam), "code");
                    string insuplc_admdvs = JsonHelper.getDestValue(JObject.Parse(outParam), "data.insuplcAdmdvs");
            
                    // Example: a response with insuplcAdmdvs "X" and code "0" is rejected because
                    // a filled insured-area field requires code "1"; the same response with an
                    // empty insuplcAdmdvs passes, since then "0" is the required code.
                    if (insuplc_admdvs != "")
                    {
                        if (code != "1")
                        {
                            ((object[])o)[0] = -1;
                            ((object[])o)[1] = outParam;
                            return;
                        }
                    }
                    else
                    {
                        if (code != "0")
                        {
                            ((object[])o)[0] = -1;
                            ((object[])o)[1] = outParam;
                            return;
                        }
                    }
                    // Reached only after the code check; the response is parsed again into
                    // Resp1101 and its card and certificate fields overwrite the shared patient
                    // record.
                    Resp1101 readCard = JsonHelper.getOutput<Resp1101>(JObject.Parse(outParam));
                    Global.pat.card.NO = readCard.data.cardNo;
                    Global.pat.card.SN = readCard.data.cardSn;
                    Global.pat.mdtrtcertType = readCard.data.mdtrtCertType;
                    Global.pat.mdtrtcertNO = readCard.data.mdtrtCertNo;
                    Global.pat.certNO = readCard.data.certNo;
                    Global.pat.certType = readCard.data.psnCertType;
                    Global.pat.name = readCard.data.psnName;
                    Global.pat.insuplc_admdvs = readCard.data.insuplcAdmdvs;

                    // For card type "02", a response without insuplcAdmdvs is read from the
                    // alternative field set: insured area from insuOrg, certificate type from
                    // idType, certificate number from ecToken, and name and ID number from
                    // userName and idNo, replacing the values just copied.
                    if (string.IsNullOrEmpty(readCard.data.insuplcAdmdvs) && Global.ssmp.cardType == "02")
                    {
                        Global.pat.insuplc_admdvs = readCard.data.insuOrg;
                        Global.pat.mdtrtcertType = readCard.data.idType;
                        Global.pat.mdtrtcertNO = readCard.data.ecToken;
                        Global.pat.name = readCard.data.userName;
                        Global.pat.certNO = readCard.data.idNo;
                        Global.pat.certType = readCard.data.idType;

                    }

                    ((object[])o)[0] = 0;
                    ((object[])o)[1] = outParam;
                }
            }
            catch (Exception ep)
            {
                // Any exception, including a JSON parse failure of outParam, becomes a -1 result
                // whose slot 1 holds the JSON from setIrisReturnValue with the exception message
                // after the fixed prefix text.
                outParam = JsonHelper.setIrisReturnValue(-1, "门诊结算异常：" + ep.Message, null).ToString();
                ((object[])o)[0] = -1;
                ((object[])o)[1] = outParam;
            }
        }
        /// <summary>
        /// Shows only the newer card-choice dialog and reports its outcome: OK sets slot 0 to 0 and
        /// leaves slot 1 as the caller left it, cancel sets -1 with the cancel text. No middleware
        /// call is made here.
        /// </summary>
        [STAThread]
        public void ReadCardNew(object o)
        {
            string outParam = "";
            ChooseCardNew cc = new ChooseCardNew();
            try
            {
                IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                if (cc.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                {
                    ((object[])o)[0] = 0;
                }
                else
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = "收款员取消结算！";
                    return ;
                }
            }
            catch (Exception ep)
            {
                // Dialog failures are reported in the same JSON error shape ReadCard uses.
                outParam = JsonHelper.setIrisReturnValue(-1, "门诊结算异常：" + ep.Message, null).ToString();
                ((object[])o)[0] = -1;
                ((object[])o)[1] = outParam;
            }
        }

        /// <summary>
        /// Reads patient identity either through the electronic-certificate auth path, when the
        /// card type is "05", or through the middleware card-read methods otherwise, storing the
        /// outcome in Global.pat and slots 0 and 1. Unlike ReadCard it shows no card-choice dialog.
        /// </summary>
        public void ReadCard_IdentifyFace(object o)
        {
            string outParam = "";
            string methodCode = "";
            ChooseCard cc = new ChooseCard();
            CardReader cr = new CardReader();
            try
            {
                IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                // For card type "05" the business type "01101", certificate types "01" and a fixed
                // hospital number are written into shared state first, because the request objects
                // built below read them back from there.
                if (Global.ssmp.cardType == "05")
                {
                    Global.inf.ecURL = "";
                    Global.pat.card.ecBizType = "01101";
                    Global.pat.mdtrtcertType = "01";
                    Global.pat.certType = "01";
                    Global.inf.hospitalNO = "H00000000000";
                    Random r = new Random();
                    int rNum = r.Next();
                    // Business number is the 14-character timestamp, then hospitalNO, then the
                    // first five digits of a random non-negative int; with the 12-character
                    // hospitalNO set above it is 31 characters, e.g. rNum 1827364512 contributes
                    // "18273".
                    string outBizNo = DateTime.Now.ToString("yyyyMMddHHmmss") + Global.inf.hospitalNO + rNum.ToString().Substring(0, 5);
                    JObject queryData = new JObject();
                    queryData.Add("operatorId", Global.user.ID);
                    queryData.Add("operatorName", Global.user.name);
                    queryData.Add("officeId", Global.user.officeID);
                    queryData.Add("officeName", Global.user.officeName);
                    queryData.Add("orgId", Global.inf.hospitalNO);
                    queryData.Add("businessType", Global.pat.card.ecBizType);
                    queryData.Add("outBizNo", outBizNo);
                    queryData.Add("extData", "");

                    // Envelope for the auth step: orgId, transType "cn.nhsa.ec.auth", the query
                    // payload under data, and an empty extra.
                    JObject authInput = new JObject();
                    authInput.Add("orgId", Global.inf.hospitalNO);
                    authInput.Add("transType", "cn.nhsa.ec.auth");
                    authInput.Add("data", queryData);
                    authInput.Add("extra", "");
                    // A code other than "0" in outParam stops the method here with -1 and outParam
                    // in slot 1.
                    if (JsonHelper.getDestValue(JObject.Parse(outParam), "code") != "0")
                    {
                        ((object[])o)[0] = -1;
                        ((object[])o)[1] = outParam;
                        return;
                    }
                    // The authNo from the auth response goes into the check request together with
                    // the same outBizNo, business type, operator and office fields.
                    string authNo = JsonHelper.getDestValue(JObject.Parse(outParam), "data.authNo");
                    JObject query = new JObject();
                    query.Add("orgId", Global.inf.hospitalNO);
                    // The check carries the same outBizNo as the auth step.
                    query.Add("outBizNo", outBizNo);
                    query.Add("authNo", authNo);
                    query.Add("businessType", Global.pat.card.ecBizType);
                    query.Add("operatorId", Global.user.ID);
                    query.Add("operatorName", Global.user.name);
                    query.Add("officeId", Global.user.officeID);
                    query.Add("officeName", Global.user.officeName);
                    query.Add("extData", "");
                    // Envelope for the check step, same shape as the auth envelope but with
                    // transType "cn.nhsa.auth.check".
                    JObject Scanauthtus = new JObject();
                    Scanauthtus.Add("orgId", Global.inf.hospitalNO);
                    Scanauthtus.Add("transType", "cn.nhsa.auth.check");
                    Scanauthtus.Add("data", query);
                    Scanauthtus.Add("extra", "");
                    if (JsonHelper.getDestValue(JObject.Parse(outParam), "code") != "0")
                    {
                        ((object[])o)[0] = -1;
                        ((object[])o)[1] = outParam;
                    }
                    else
                    {
                        // On code "0" the data block fills the patient record; the electronic
                        // token doubles as the certificate number, and the ID type and number
                        // double as the certificate type and number.
                        Global.pat.ecToken = JsonHelper.getDestValue(JObject.Parse(outParam), "data.ecToken");
                        Global.pat.name = JsonHelper.getDestValue(JObject.Parse(outParam), "data.userName");
                        Global.pat.IDType = JsonHelper.getDestValue(JObject.Parse(outParam), "data.idType");
                        Global.pat.IDNO = JsonHelper.getDestValue(JObject.Parse(outParam), "data.idNo");
                        Global.pat.insuplc_admdvs = JsonHelper.getDestValue(JObject.Parse(outParam), "data.insuOrg");
                        Global.pat.mdtrtcertNO = Global.pat.ecToken;
                        Global.pat.certType = Global.pat.IDType;
                        Global.pat.certNO = Global.pat.IDNO;
                        ((object[])o)[0] = 0;
                        ((object[])o)[1] = outParam;
                    }
                }
                else
                {
                    // Other card types map to a method code: "02" gives "1403" with business type
                    // "01101", "03" gives "1402" and anything else "1401", the last two with
                    // ecBizType cleared.
                    if (Global.ssmp.cardType == "02")
                    {
                        Global.pat.card.ecBizType = "01101";
                        methodCode = "1403";
                    }
                    else if (Global.ssmp.cardType == "03")
                    {
                        Global.pat.card.ecBizType = "";
                        methodCode = "1402";
                    }
                    else
                    {
                        Global.pat.card.ecBizType = "";
                        methodCode = "1401";
                    }

                    InvokeComCenter invoker = new InvokeComCenter();
                    JObject cardInput = new JObject();
                    cardInput.Add("akb020", "H00000000000");
                    cardInput.Add("psnNo", "111111");
                    string sInput = cardInput.ToString();
                  
                    // 通过中心返回结果 


                    if (invoker.Business(methodCode, ref sInput, ref outParam) != 0)//调用通讯服务中间件的入口
                    {
                        ((object[])o)[0] = -1;
                        ((object[])o)[1] = outParam;
                    }
                    else
                    {
                        // Success here is judged only by the return value of Business; the fields
                        // are then copied exactly as ReadCard copies its primary field set.
                        Resp1101 readCard = JsonHelper.getOutput<Resp1101>(JObject.Parse(outParam));
                        Global.pat.card.NO = readCard.data.cardNo;
                        Global.pat.card.SN = readCard.data.cardSn;
                        Global.pat.mdtrtcertType = readCard.data.mdtrtCertType;
                        Global.pat.mdtrtcertNO = readCard.data.mdtrtCertNo;
                        Global.pat.certNO = readCard.data.certNo;
                        Global.pat.certType = readCard.data.psnCertType;
                        Global.pat.name = readCard.data.psnName;
                        Global.pat.insuplc_admdvs = readCard.data.insuplcAdmdvs;
                        ((object[])o)[0] = 0;
                        ((object[])o)[1] = outParam;
                    }
                }
            }
            catch (Exception ep)
            {
                // Exceptions produce the same JSON error shape as the other card-read methods.
                outParam = JsonHelper.setIrisReturnValue(-1, "门诊结算异常：" + ep.Message, null).ToString();
                ((object[])o)[0] = -1;
                ((object[])o)[1] = outParam;
            }
        }

        /// <summary>
        /// Variant that always calls method "1401" after the card-choice dialog and keeps the
        /// business type picked there in Global.pat.card.ecBizType; success is judged by the
        /// Business return value alone.
        /// </summary>
        public void ReadCard_old(object o)
        {
            string outParam = "";
            ChooseCard cc = new ChooseCard();
            CardReader cr = new CardReader();
            try
            {
                IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                if (cc.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                {
                    Global.pat.card.ecBizType = cc.businessType;
                }
                else
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = "收款员取消结算！";
                    return;
                }
                InvokeComCenter invoker = new InvokeComCenter();
                JObject cardInput = new JObject();
                cardInput.Add("akb020", "H00000000000");
                cardInput.Add("psnNo", "111111");
                string sInput = cardInput.ToString();

                // 通过中心返回结果 
                if (invoker.Business("1401", ref sInput, ref outParam) != 0)//调用通讯服务中间件的入口
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = outParam;
                }
                else
                {
                    Resp1101 readCard = JsonHelper.getOutput<Resp1101>(JObject.Parse(outParam));
                    Global.pat.card.NO = readCard.data.cardNo;
                    Global.pat.card.SN = readCard.data.cardSn;
                    Global.pat.mdtrtcertType = readCard.data.mdtrtCertType;
                    Global.pat.mdtrtcertNO = readCard.data.mdtrtCertNo;
                    Global.pat.certNO = readCard.data.certNo;
                    Global.pat.certType = readCard.data.psnCertType;
                    Global.pat.name = readCard.data.psnName;
                    Global.pat.insuplc_admdvs = readCard.data.insuplcAdmdvs;
                    ((object[])o)[0] = 0;
                    ((object[])o)[1] = outParam;
                }
            }
            catch (Exception ep)
            {
                outParam = JsonHelper.setIrisReturnValue(-1, "门诊结算异常：" + ep.Message, null).ToString();
                ((object[])o)[0] = -1;
                ((object[])o)[1] = outParam;
            }
        }
        /// <summary>
        /// Shows errMsg in a message box; the form-opening methods at the end of the class send
        /// their exceptions here.
        /// </summary>
        public void CallBack(string errMsg)
        {
            MessageBox.Show(errMsg);
        }

        /// <summary>
        /// 显示病人信息界面
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void showPatInfo(object o)
        {
            // Slot 1 must hold JSON whose "output" value is itself a JSON object; this parsing and
            // the conversion call run before the try, so a failure there is not caught here and
            // leaves the slots unchanged.
            string outParam = "";
            JObject rtn = JObject.Parse(((object[])o)[1].ToString());
            JObject output = JObject.Parse(JsonHelper.getDestValue(rtn, "output"));
            // The conversion service takes an array of parameter objects; here it holds a single
            // entry with the hospital and interface ids and the raw output.
            JArray p01_1402 = new JArray();
            JObject pp = new JObject();
            pp.Add("hospitalDr", Global.inf.hospitalDr);
            pp.Add("interfaceDr", Global.inf.interfaceDr);
            pp.Add("output", output);
            p01_1402.Add(pp);

            JObject query = new JObject();
            query.Add("code", MIIrisServices.CONVERT_PAT_INFO);
            query.Add("params", p01_1402);

            InvokeHelper invoker = new InvokeHelper();
            // The converted result is only handed to PatientInsuInfo for display; the selection
            // below is taken from the unconverted output.
            JObject result = invoker.invokeInsuService(query.ToString(), "患者信息编码转换");

            PatientInsuInfo pi = new PatientInsuInfo(result);

            try
            {
                IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                pi.StartPosition = FormStartPosition.CenterScreen;
                pi.BringToFront();
                if (pi.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                {
                    // The form's chosen indexes pick one insuinfo entry and, when idetinfo is not
                    // empty, one idetinfo entry; an empty idetinfo gives an empty object instead
                    // of an index error.
                    JArray insuinfoArray = JArray.Parse(JsonHelper.getDestValue(output, "insuinfo"));
                    JArray idetinfoArray = JArray.Parse(JsonHelper.getDestValue(output, "idetinfo"));
                    JObject insuInfo = (JObject)(insuinfoArray[pi.insuInfoIndex]);
                    JObject idetInfo;
                    if (idetinfoArray.Count() != 0)
                    {
                        idetInfo = (JObject)(idetinfoArray[pi.idInfoIndex]);
                    }
                    else
                    {
                        idetInfo = new JObject();
                    }
                    // The certificate type and number from the last card read are added to the
                    // chosen entry; JObject.Add throws if the entry already has either key, which
                    // lands in the catch.
                    insuInfo.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
                    insuInfo.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
                    // selectedInsuInfo and selectedIdInfo are replaced if present, otherwise
                    // inserted just before the output property, so a repeated call updates the
                    // selection instead of adding duplicate keys.
                    if (rtn["selectedInsuInfo"] != null)
                    {
                        rtn["selectedInsuInfo"] = insuInfo;
                    }
                    else
                    {
                        rtn.Property("output").AddBeforeSelf(new JProperty("selectedInsuInfo", insuInfo));
                    }
                    if (rtn["selectedIdInfo"] != null)
                    {
                        rtn["selectedIdInfo"] = idetInfo;
                    }
                    else
                    {
                        rtn.Property("output").AddBeforeSelf(new JProperty("selectedIdInfo", idetInfo));
                    }
                    // This method reports through slot 2, not slot 1, so the response passed in
                    // stays in slot 1.
                    outParam = rtn.ToString();
                    ((object[])o)[0] = 0;
                    ((object[])o)[2] = outParam;
                }
                else
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[2] = "收款员取消结算！";
                }
            }
            catch (Exception ep)
            {
                // Errors are written to slot 2 as well, keeping the same slot as the success path.
                outParam = JsonHelper.setIrisReturnValue(-1, "门诊结算异常：" + ep.Message, null).ToString();
                ((object[])o)[0] = -1;
                ((object[])o)[2] = outParam;
            }
        }

        /// <summary>
        /// 显示门诊登记界面
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void showOutPatRegisterForm(object o)
        {
            string outParam1 = "";
            // Diagnoses come from HisIrisServices for the current Global.pat; a nonzero return
            // puts an exception JSON naming getPatDiagnoses in slot 1 and no dialog is shown.
            if (hIS.getPatDiagnoses(Global.pat, out outParam1) != 0)
            {
                ((object[])o)[0] = -1;
                ((object[])o)[1] = JsonHelper.setExceptionJson(-1, "getPatDiagnoses", outParam1).ToString();
            }
            else
            {
                JObject diagnose = JObject.Parse(outParam1);
                JObject output = new JObject();
                try
                {

                    IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                    // diseinfo must be a JSON array string inside the diagnoses response; a parse
                    // failure falls into the catch below.
                    JArray diseinfo = JArray.Parse(JsonHelper.getDestValue(diagnose, "diseinfo"));
                    OutpatientRegistration or = new OutpatientRegistration();
                    DataTable dtiit = ((DataTable)or.dblkcbxInsuranceType.DataSource);
                    // Preselects the insurance type whose Code equals Global.pat.insuType; if
                    // several rows match the last one wins, and if none match the combo and
                    // or.insuType stay as the form set them. A work-injury patient sees "工伤保险" as
                    // the text while insuType keeps the matched code.
                    for (int i = 0; i < dtiit.Rows.Count; i++)
                    {
                        if (dtiit.Rows[i]["Code"].ToString() == Global.pat.insuType)
                        {
                            or.dblkcbxInsuranceType.Text = dtiit.Rows[i]["Name"].ToString();
                            or.insuType = dtiit.Rows[i]["Code"].ToString();
                            if (Global.pat.isWorkInjury)
                            {
                                or.dblkcbxInsuranceType.Text = "工伤保险";
                            }
                        }
                    }
                    // Medical type is preset to code "11", and settlement way below to "01", with
                    // the same match-by-Code loop.
                    DataTable dt = ((DataTable)or.dblkcbxMedicalType.DataSource);
                    for (int dti = 0; dti < dt.Rows.Count; dti++)
                    {
                        if (dt.Rows[dti]["Code"].ToString() == "11")
                        {
                            or.dblkcbxMedicalType.Text = dt.Rows[dti]["Name"].ToString();
                            or.med_type = dt.Rows[dti]["Code"].ToString();
                        }
                    }
                    DataTable dts = ((DataTable)or.dblkcbxSettelmentWay.DataSource);
                    for (int sst = 0; sst < dts.Rows.Count; sst++)
                    {
                        if (dts.Rows[sst]["Code"].ToString() == "01")
                        {
                            or.dblkcbxSettelmentWay.Text = dts.Rows[sst]["Name"].ToString();
                            or.psn_setlway = dts.Rows[sst]["Code"].ToString();
                        }
                    }
                    // Adds a display name for diag_type "1" to "4"; entries with any other type
                    // get no diag_type_name property.
                    for (int i = 0; i < diseinfo.Count(); i++)
                    {
                        var diag_type = JsonHelper.getDestValue((JObject)(diseinfo[i]), "diag_type");
                        switch (diag_type)
                        {
                            case "1":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "西医主要诊断";
                                break;
                            case "2":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "西医其他诊断";
                                break;
                            case "3":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "中医主病诊断";
                                break;
                            case "4":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "中医主证诊断";
                                break;
                        }
                    }
                    // The diagnosis array is turned into a DataTable for the form's grid through
                    // Json.NET's DataTable conversion.
                    or.DtDiagnose = (DataTable)diseinfo.ToObject(typeof(DataTable));
                    if (or.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                    {
                        // The diagnosis chosen in the form becomes the patient's current disease
                        // code and name in the shared record.
                        string diseCodg = or.diseCodg;
                        string diseName = or.diseName;
                        Global.pat.disCode = diseCodg;
                        Global.pat.disName = diseName;
                        #region output
                        // The output gets four sections: data for the visit registration,
                        // mdtrtinfo for the visit details, diseinfo with every diagnosis, and
                        // settlement for the settlement parameters.
                        JObject mdtrtinfo = new JObject();
                        string outpatInfoDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        mdtrtinfo.Add("psn_no", Global.pat.psn_no);
                        mdtrtinfo.Add("insutype", or.insuType);
                        mdtrtinfo.Add("begntime", JsonHelper.getDestValue(diagnose, "mdtrtinfo.begntime"));
                        mdtrtinfo.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
                        mdtrtinfo.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
                        // The outpatient number is derived from the admission id by
                        // Utils.convertAdmDr, while chrg_bchno further down uses the raw admission
                        // id text.
                        string outpat_no = Utils.convertAdmDr(Global.pat.adm_Dr.ToString());
                        mdtrtinfo.Add("ipt_otp_no", outpat_no);
                        mdtrtinfo.Add("atddr_no", JsonHelper.getDestValue(diagnose, "mdtrtinfo.atddr_no"));
                        mdtrtinfo.Add("dr_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.chfpdr_name"));
                        mdtrtinfo.Add("dept_code", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_dept_codg"));
                        mdtrtinfo.Add("dept_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_dept_name"));
                        mdtrtinfo.Add("exp_content", "");
                        mdtrtinfo.Add("caty", "72");
                        output.Add("data", mdtrtinfo);
                        JObject mdtrtinfo1 = new JObject();
                        // Every diagnosis entry gets vali_flag "1" before the array is placed in
                        // the output.
                        for (int i = 0; i < diseinfo.Count(); i++)
                        {
                            diseinfo[i]["vali_flag"] = new JObject();
                            diseinfo[i]["vali_flag"] = "1";
                        }
                        mdtrtinfo1.Add("mdtrt_id", Global.pat.mdtrtID);
                        mdtrtinfo1.Add("psn_no", Global.pat.psn_no);
                        // Global.pat.medType is assigned here, before the settlement block reads
                        // it for med_type.
                        Global.pat.medType = or.med_type;
                        mdtrtinfo1.Add("med_type", or.med_type);
                        mdtrtinfo1.Add("begntime", JsonHelper.getDestValue(diagnose, "mdtrtinfo.begntime"));
                        mdtrtinfo1.Add("main_cond_dscr", JsonHelper.getDestValue(diagnose, "mdtrtinfo.main_cond_dscr"));
                        mdtrtinfo1.Add("dise_codg", diseCodg);
                        mdtrtinfo1.Add("dise_name", diseName);
                        mdtrtinfo1.Add("birctrl_type", JsonHelper.getDestValue(diagnose, "mdtrtinfo.birctrl_type"));
                        mdtrtinfo1.Add("matn_type", JsonHelper.getDestValue(diagnose, "mdtrtinfo.matn_type"));
                        mdtrtinfo1.Add("exp_content", "");
                        JObject set = new JObject();
                        set.Add("psn_no", Global.pat.psn_no);
                        set.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
                        set.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
                        set.Add("med_type", Global.pat.medType);
                        set.Add("medfee_sumamt", "");
                        set.Add("psn_setlway", or.psn_setlway);
                        set.Add("mdtrt_id", Global.pat.mdtrtID);
                        set.Add("chrg_bchno", Global.pat.adm_Dr.ToString());
                        set.Add("acct_used_flag", or.personAccountUsedFlag);
                        set.Add("insutype", or.insuType);
                        set.Add("pub_hosp_rfom_flag", "");
                        set.Add("exp_content11", "");
                        // SpecialType is added only for work-injury patients, so an ordinary case
                        // has no such key at all.
                        if (Global.pat.isWorkInjury) //工伤时，添加工伤标志字段（GGS）
                        {
                            set.Add("SpecialType", "GGS");
                        }
                        // The two tracing counts come from the global settings, not from the form.
                        set.Add("minpacunt_drug_trac_cnt", Global.Set.minpacunt_drug_trac_cnt);
                        set.Add("mcs_trac_cnt", Global.Set.mcs_trac_cnt);
                        output.Add("mdtrtinfo", mdtrtinfo1);
                        output.Add("diseinfo", diseinfo);
                        output.Add("settlement", set);
                        #endregion output

                        ((object[])o)[0] = 0;
                        ((object[])o)[1] = output.ToString();
                    }
                    else
                    {
                        ((object[])o)[0] = -1;
                        ((object[])o)[1] = "收费员取消操作！";
                    }
                }
                catch (Exception ep)
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = "登记界面显示异常：" + ep.Message;
                }
            }
        }

        /// <summary>
        /// 显示住院登记界面
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void showInPatRegisterForm(object o)
        {
            string outParam1 = "";
            // Same diagnosis fetch and failure handling as the outpatient registration.
            if (hIS.getPatDiagnoses(Global.pat, out outParam1) != 0)
            {
                ((object[])o)[0] = -1;
                ((object[])o)[1] = JsonHelper.setExceptionJson(-1, "getPatDiagnoses", outParam1).ToString();
            }
            else
            {
                JObject diagnose = JObject.Parse(outParam1);
                JObject output = new JObject();
                try
                {
                    IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                    JArray diseinfo = JArray.Parse(JsonHelper.getDestValue(diagnose, "diseinfo"));
                    string diag_code = "";
                    string diag_name = "";
                    JArray diagArray = new JArray();
                    JArray addArray = new JArray();
                    JArray opdArray = new JArray();
                    // Besides naming diag types as the outpatient form does, each entry is sorted
                    // by diaTypeCode into ADD or OPD lists; an entry with no diaTypeCode makes the
                    // indexer return null, and the resulting exception lands in the catch.
                    for (int i = 0; i < diseinfo.Count(); i++)
                    {
                        var diag_type = JsonHelper.getDestValue((JObject)(diseinfo[i]), "diag_type");
                        switch (diag_type)
                        {
                            case "1":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "西医主要诊断";
                                break;
                            case "2":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "西医其他诊断";
                                break;
                            case "3":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "中医主病诊断";
                                break;
                            case "4":
                                diseinfo[i]["diag_type_name"] = new JObject();
                                diseinfo[i]["diag_type_name"] = "中医主证诊断";
                                break;
                        }
                        if (((JObject)(diseinfo[i]))["diaTypeCode"].ToString() == "ADD")
                        {
                            addArray.Add(diseinfo[i]);
                        }
                        if (((JObject)(diseinfo[i]))["diaTypeCode"].ToString() == "OPD")
                        {
                            opdArray.Add(diseinfo[i]);
                        }
                    }
                    // ADD diagnoses are used whenever there is at least one, otherwise the OPD
                    // ones, e.g. 0 ADD and 2 OPD gives the two OPD entries. DeepClone keeps the
                    // renumbering below from touching the entries in diseinfo.
                    if (addArray.Count > 0)
                    {
                        diagArray = (JArray)addArray.DeepClone();
                    }
                    else
                    {
                        diagArray = (JArray)opdArray.DeepClone();
                    }
                    // diag_srt_no is renumbered 1, 2, 3 in list order; diag_code and diag_name
                    // take the entry whose maindiag_flag is "1", the last such entry if several
                    // are flagged.
                    for (int i = 0; i < diagArray.Count(); i++)
                    {
                        diagArray[i]["diag_srt_no"] = i + 1;
                        if (((JObject)(diagArray[i]))["maindiag_flag"].ToString() == "1")
                        {
                            diag_code = ((JObject)(diagArray[i]))["diag_code"].ToString();
                            diag_name = ((JObject)(diagArray[i]))["diag_name"].ToString();
                        }
                    }

                    OutpatientRegistration or = new OutpatientRegistration();
                    // For inpatient registration the shared form shows its password box and label.
                    or.tbPassword.Visible = true;
                    or.lblPassword.Visible = true;

                    // Insurance type and, below, medical type "21" are preselected by the same
                    // match-by-Code loops; no work-injury text change is applied here.
                    var dtiit = (DataTable)or.dblkcbxInsuranceType.DataSource;
                    int p = 0;
                    for (int i = 0; i < dtiit.Rows.Count; i++)
                    {
                        if (dtiit.Rows[i]["Code"].ToString() == Global.pat.insuType)
                        {
                            p = i;
                            or.dblkcbxInsuranceType.Text = dtiit.Rows[i]["Name"].ToString();
                            or.insuType = dtiit.Rows[i]["Code"].ToString();
                        }
                    }
                    var dt = (DataTable)or.dblkcbxMedicalType.DataSource;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        if (dt.Rows[i]["Code"].ToString() == "21")
                        {
                            or.dblkcbxMedicalType.Text = dt.Rows[i]["Name"].ToString();
                            or.med_type = dt.Rows[i]["Code"].ToString();
                        }
                    }
                    // Only the chosen ADD or OPD diagnoses, not the full diseinfo, feed the grid
                    // and later the output.
                    or.DtDiagnose = (DataTable)diagArray.ToObject(typeof(DataTable));
                    if (or.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                    {
                        string bedNO = JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_bed");
                        // An empty bed number is rejected only when the medical type chosen in the
                        // form is "28"; other types pass with an empty adm_bed.
                        if (bedNO == "" && or.med_type == "28")
                        {
                            ((object[])o)[0] = -1;
                            ((object[])o)[1] = "床位号为空！";
                            return;
                        }
                        string diseCodg = "";
                        string diseName = "";
                        diseCodg = or.diseCodg;
                        diseName = or.diseName;
                        #region output
                        // Most admission fields are copied from the diagnoses response; medical
                        // type, disease, operation and disease-type codes come from the form, and
                        // insutype from Global.pat rather than the form's selection.
                        JObject mdtrtinfo = new JObject();
                        mdtrtinfo.Add("psn_no", Global.pat.psn_no);
                        mdtrtinfo.Add("insutype", Global.pat.insuType);
                        mdtrtinfo.Add("coner_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.coner_name"));
                        mdtrtinfo.Add("tel", JsonHelper.getDestValue(diagnose, "mdtrtinfo.tel"));
                        mdtrtinfo.Add("begntime", JsonHelper.getDestValue(diagnose, "mdtrtinfo.begntime"));
                        mdtrtinfo.Add("mdtrt_cert_type", Global.pat.mdtrtcertType);
                        mdtrtinfo.Add("mdtrt_cert_no", Global.pat.mdtrtcertNO);
                        mdtrtinfo.Add("med_type", or.med_type);
                        mdtrtinfo.Add("ipt_no", JsonHelper.getDestValue(diagnose, "mdtrtinfo.ipt_no"));
                        mdtrtinfo.Add("medrcdno", JsonHelper.getDestValue(diagnose, "mdtrtinfo.medrcdno"));
                        mdtrtinfo.Add("atddr_no", JsonHelper.getDestValue(diagnose, "mdtrtinfo.atddr_no"));
                        mdtrtinfo.Add("chfpdr_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.chfpdr_name"));
                        mdtrtinfo.Add("adm_diag_dscr", "");
                        mdtrtinfo.Add("adm_dept_codg", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_dept_codg"));
                        mdtrtinfo.Add("adm_dept_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_dept_name"));
                        mdtrtinfo.Add("adm_bed", JsonHelper.getDestValue(diagnose, "mdtrtinfo.adm_bed"));
                        mdtrtinfo.Add("dscg_maindiag_code", JsonHelper.getDestValue(diagnose, "mdtrtinfo.dscg_maindiag_code"));
                        mdtrtinfo.Add("dscg_maindiag_name", JsonHelper.getDestValue(diagnose, "mdtrtinfo.dscg_maindiag_name"));
                        mdtrtinfo.Add("main_cond_dscr", JsonHelper.getDestValue(diagnose, "mdtrtinfo.main_cond_dscr"));
                        mdtrtinfo.Add("dise_codg", diseCodg);
                        mdtrtinfo.Add("dise_name", diseName);
                        mdtrtinfo.Add("oprn_oprt_code", or.oprn_oprt_code);
                        mdtrtinfo.Add("oprn_oprt_name", or.oprn_oprt_name);
                        mdtrtinfo.Add("fpsc_no", JsonHelper.getDestValue(diagnose, "mdtrtinfo.fpsc_no"));
                        mdtrtinfo.Add("matn_type", JsonHelper.getDestValue(diagnose, "mdtrtinfo.matn_type"));
                        mdtrtinfo.Add("birctrl_type", JsonHelper.getDestValue(diagnose, "mdtrtinfo.birctrl_type"));
                        mdtrtinfo.Add("latechb_flag", JsonHelper.getDestValue(diagnose, "mdtrtinfo.latechb_flag"));
                        mdtrtinfo.Add("dise_type_code", or.dise_type_code);
                        mdtrtinfo.Add("insuplc_admdvs", Global.pat.insuplc_admdvs);
                        mdtrtinfo.Add("mdtrtarea_admvs", Global.inf.areaCode);//无特殊情况用医院所在区域。就诊地不等于医院所在地时，需写就诊时所在区域。如异地备案患者
                        output.Add("mdtrtinfo", mdtrtinfo);
                        output.Add("diseinfo", diagArray);
                        #endregion output

                        // Global.pat is updated only after the output is complete; a work-injury
                        // patient gets ExpContent "GGS" here instead of a SpecialType key in the
                        // output.
                        Global.pat.disCode = diseCodg;
                        Global.pat.disName = diseName;
                        Global.pat.medType = or.med_type;
                        if (Global.pat.isWorkInjury) //工伤时，添加工伤标志字段（GGS）
                        {
                            Global.pat.ExpContent = "GGS";
                        }
                        ((object[])o)[0] = 0;
                        ((object[])o)[1] = output.ToString();

                    }
                    else
                    {
                        ((object[])o)[0] = -1;
                        ((object[])o)[1] = "收费员取消操作！";
                    }
                }
                catch (Exception ep)
                {
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = "登记界面显示异常：" + ep.Message;
                }
            }
        }

        /// <summary>
        /// 显示费用上传界面
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void uploadFee(object o)
        {
            string outParam = "";
            // Slot 1 holds the id and slot 2 the upload type as text; the result goes to slot 3.
            object[] input = (object[])o;
            try
            {
                IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                string id = input[1].ToString();
                // int.Parse throws on a non-numeric or empty slot 2, and the catch reports that as
                // -1.
                int uploadType = int.Parse(input[2].ToString());

                FeeUpload fu = new FeeUpload(id, uploadType);
                fu.StartPosition = FormStartPosition.CenterScreen;
                // On OK the form's own outParam is returned unchanged in slot 3.
                if (fu.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                {
                    ((object[])o)[0] = 0;
                    ((object[])o)[3] = fu.outParam;
                }
                else
                {
                    outParam = "收款员取消";
                    ((object[])o)[0] = -1;
                    ((object[])o)[3] = outParam;
                }
            }
            catch (Exception ep)
            {
                outParam = "uploadFee 异常：" + ep.Message;
                ((object[])o)[0] = -1;
                ((object[])o)[3] = outParam;
                o = input;
            }
        }

        /// <summary>
        /// 显示费用结算界面
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void showSettlementForm(object o)
        {
            string outParam = "";
            // Slot 1 must hold JSON; it is parsed before the try, so malformed text throws out of
            // this method instead of reaching the catch.
            JObject rtn = JObject.Parse(((object[])o)[1].ToString());
            try
            {
                IntPtr iPtr = WinApi.GetWindowsHandle("prBrowser");
                SettlementInfo si = new SettlementInfo(rtn);
                // The dialog only reports acceptance: on OK slot 1 is set to the still-empty
                // outParam, replacing the JSON that was passed in.
                if (si.ShowDialog(new WindowWrapper(iPtr)) == DialogResult.OK)
                {
                    ((object[])o)[0] = 0;
                    ((object[])o)[1] = outParam;
                }
                else
                {
                    outParam = "收款员取消";
                    ((object[])o)[0] = -1;
                    ((object[])o)[1] = outParam;
                }
            }
            catch (Exception ep)
            {
                outParam = "showSettlementForm 异常：" + ep.Message;
                ((object[])o)[0] = -1;
                ((object[])o)[1] = outParam;
            }
        }

        /// <summary>
        /// 通知异常界面方法
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void Exception(object o)
        {
            // Opens the exception-handling form maximized and modal with no owner window; the
            // argument is not read, and any error is shown through CallBack.
            try
            {
                HandleException b = new HandleException();
                b.WindowState = FormWindowState.Maximized;
                b.ShowDialog();
                // ShowDialog does not dispose a form when it closes, so it is disposed here.
                b.Dispose();
            }
            catch (Exception ex)
            {
                CallBack(ex.Message);
            }
        }

        /// <summary>
        /// 对账清算界面
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void CheckAndClearing(object o)
        {
            // Opens the reconciliation form maximized and modal with no owner, then disposes it;
            // errors go to CallBack.
            try
            {
                Clearing c = new Clearing();
                c.WindowState = FormWindowState.Maximized;
                c.ShowDialog();
                c.Dispose();
            }
            catch (Exception ex)
            {
                CallBack(ex.Message);
            }
        }

        /// <summary>
        /// 处方流转
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void PrescribeCirculation(object o)
        {
            // Opens the prescription form modally with an empty string as its argument; errors go
            // to CallBack.
            try
            {
                PrescriptionCirculation pc = new PrescriptionCirculation("");
                pc.ShowDialog();
            }
            catch (Exception ex)
            {
                CallBack(ex.Message);
            }
        }

        /// <summary>
        /// 基础数据
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void BasicData(object o)
        {
            // Opens the basic data form maximized and modal; errors go to CallBack.
            try
            {
                BasicData b = new BasicData();
                b.WindowState = FormWindowState.Maximized;
                b.ShowDialog();
            }
            catch (Exception ex)
            {
                CallBack(ex.Message);
            }
        }

        /// <summary>
        /// 中心统一查询
        /// </summary>
        /// <param name="o"></param>
        [STAThread]
        public void CenterQuery(object o)
        {
            // Opens the center query form maximized and modal, then disposes it; errors go to
            // CallBack.
            try
            {
                CenterQuery b = new CenterQuery();
                b.WindowState = FormWindowState.Maximized;
                b.ShowDialog();
                b.Dispose();
            }
            catch (Exception ex)
            {
                CallBack(ex.Message);
            }
        }
    }
}
