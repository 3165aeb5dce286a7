/*
 * Wraps a native card-reading library and a native electronic-credential transaction library
 * behind methods that return an int status and pass text back through out parameters. Init stores
 * the address and user in static fields and sets a static flag once the native init returns 0, so
 * later calls skip the native init. Credential methods fill a typed request from the global user,
 * institution and patient state, place it in a NationECInput envelope with a transaction type
 * string, and send it through NationECCodeAPI, which logs the request and reply. FaceRecognition
 * chains two such transactions, passing the returned authorization number and a shared outBizNo
 * into the second, then copies identity fields from the reply into the global patient record.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using DordaVik.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordaVik.CardReaders
{
    class CardReader
    {
        /// <summary>
        /// Both native imports below resolve against this library name.
        /// </summary>
        const string DllPath = "SSCard.dll";
        /// <summary>
        /// Static, so it is shared by every CardReader instance; it is set to true only after the
        /// native Init returns 0.
        /// </summary>
        static bool initilaized = false;
        /// <summary>
        /// Holds the last address passed to the managed Init, and is overwritten even when the
        /// native init is skipped.
        /// </summary>
        static string URL;
        static string User;
        
        /// <summary>
        /// Takes two pointers to NUL-terminated byte strings; the managed Init overload builds them
        /// in unmanaged memory.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        static extern int Init(IntPtr pURL, IntPtr pUser);

        /// <summary>
        /// Fills the two caller-supplied buffers; each buffer's size is passed alongside its
        /// pointer so the native side knows how far it may write.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        static extern int ReadCardBas(IntPtr pOutBuff, int nOutBuffLen, IntPtr pSignBuff, int nSignBuffLen);

        public CardReader()
        {
        }

        /// <summary>
        /// The arguments are not stored; the address and user reach the native side only through
        /// the static Init.
        /// </summary>
        public CardReader(String URL, String User) {
        }

        /// <summary>
        /// 初始化接口
        /// </summary>
        public static int Init(String _URL, String _User)
        {
            String msg = "";
            int result = -1;
            
            //检查参数
            if (String.IsNullOrEmpty(_URL))
            {
                msg = "读卡地址未维护，请联系管理员！";
                // Returns -1 before any field is touched, so an earlier successful initialization
                // stays in effect.
                return result;
            }

            // Stored before the initialized check, so a repeated call updates these fields but
            // does not re-run the native init with the new values.
            URL = _URL;
            User = _User;

            if (initilaized) {
                Variables.Global.writeLog("Init", "检测到已初始化", "");
                return 0;
            }

            // ASCII encoding turns any non-ASCII character into '?', and the appended '\0' gives
            // the native side its terminator; for example, an 8-character address becomes 9 bytes.
            byte[] paramA = System.Text.Encoding.ASCII.GetBytes(URL + '\0');
            byte[] paramB = System.Text.Encoding.ASCII.GetBytes(User + '\0');
            Variables.Global.writeLog("Init", URL, User);

            

            // Each block is sized exactly to its byte array, terminator included.
            IntPtr pParamA = Marshal.AllocHGlobal(paramA.Length);//不提前分配好内存，会导致程序执行异常
            IntPtr pParamB = Marshal.AllocHGlobal(paramB.Length);

            try
            {
                Marshal.Copy(paramA, 0, pParamA, paramA.Length);
                Marshal.Copy(paramB, 0, pParamB, paramB.Length);
                // The IntPtr arguments select the extern overload rather than this method.
                result= Init(pParamA, pParamB);
                // A nonzero code leaves the flag false, so the next call tries the native init
                // again.
                if (result == 0) {
                    initilaized = true;
                }
                return result;
            }
            catch (Exception EX)
            {
                // result still holds -1 here, because the assignment from the native call never
                // completed.
                msg = EX.Message;
                return result;
            }
            finally
            {
                // Runs on the success, early-return and exception paths alike, so neither
                // unmanaged block outlives the call.
                if (pParamA != IntPtr.Zero) Marshal.FreeHGlobal(pParamA);
                if (pParamB != IntPtr.Zero) Marshal.FreeHGlobal(pParamB);
                // The log records the raw arguments, the final code and any exception message.
                Variables.Global.writeLog("Init:" + _URL + ";" + _User + ":", result.ToString(), msg);
            }

        }

        /// <summary>
        /// 读社保卡获取基本信息
        /// </summary>
        /// <param name="basInfo"></param>
        /// <returns></returns>
        public int ReadCardBas(out string basInfo)
        {
            basInfo = "";
            int rtn = -1;

            // 1024 bytes for the basic data and 8192 for the signature; these sizes must match the
            // lengths passed to the native call.
            IntPtr pOutBuff = Marshal.AllocHGlobal(1024);
            IntPtr pSignBuff = Marshal.AllocHGlobal(8192);
            try
            {
                // The IntPtr arguments select the extern overload.
                rtn = ReadCardBas(pOutBuff, 1024, pSignBuff, 8192);
                if (rtn == 0)
                {
                    // Copies the buffer as ANSI text up to the first NUL into a managed string, so
                    // the unmanaged block can be freed afterwards.
                    string outBuff = Marshal.PtrToStringAnsi(pOutBuff);
                    basInfo = outBuff;
                }
                else
                {
                    // A nonzero code still returns whatever text the native call left in the
                    // output buffer.
                    string outBuff = Marshal.PtrToStringAnsi(pOutBuff);
                    basInfo = outBuff;
                }

                return rtn;
            }
            catch (Exception ex)
            {
                // The exception text replaces basInfo; rtn keeps -1 unless the native call had
                // already returned a code.
                basInfo = "ReadCardBas异常:" + ex.Message;
                return rtn;
            }
            finally
            {
                // basInfo is already a managed copy, so logging before the frees is independent of
                // the buffers.
                Variables.Global.writeLog("读社保卡", "", basInfo);
                Marshal.FreeHGlobal(pOutBuff);
                Marshal.FreeHGlobal(pSignBuff);
            }
        }

        /// <summary>
        /// 读卡方法
        /// </summary>
        /// <returns></returns>
        public int ReadCardBas(out string basInfo,out string signInfo)
        {
            basInfo = "";
            signInfo = "";
            int rtn = -1;

            // Same buffer sizes as the single-output overload; here the signature buffer is read
            // back as well.
            IntPtr pOutBuff = Marshal.AllocHGlobal(1024);
            IntPtr pSignBuff = Marshal.AllocHGlobal(8192);
            try
            {
                rtn = ReadCardBas(pOutBuff, 1024, pSignBuff, 8192);
                if (rtn == 0)
                {
                    string outBuff = Marshal.PtrToStringAnsi(pOutBuff);
                    // The signature is read with the same ANSI, NUL-terminated conversion as the
                    // basic data.
                    string signBuff = Marshal.PtrToStringAnsi(pSignBuff);
                    basInfo = outBuff;
                    signInfo = signBuff;
                }
                else {
                    string outBuff = Marshal.PtrToStringAnsi(pOutBuff);
                    string signBuff = Marshal.PtrToStringAnsi(pSignBuff);
                    basInfo = outBuff;
                    signInfo = signBuff;
                }

                return rtn;
            }
            catch (Exception ex)
            {
                // Only basInfo receives the exception text; signInfo keeps whatever was assigned
                // before the exception.
                basInfo = "ReadCardBas异常:"+ex.Message;
                return rtn;
            }
            finally
            {
                Marshal.FreeHGlobal(pOutBuff);
                Marshal.FreeHGlobal(pSignBuff);
                // Runs after the frees, which is fine because both strings are managed copies.
                Variables.Global.writeLog("ReadCardBas", basInfo, signInfo);
            }
        }

        /// <summary>
        /// Delegates to SFZReader and turns any exception into -1 with the message in OutBuff.
        /// </summary>
        public int ReadSFZ(out string OutBuff)
        {
            OutBuff = "";
            try
            {
                SFZReader sFZReader = new SFZReader();
                return sFZReader.ReadSFZ(out OutBuff);

            }
            catch (Exception ex)
            {
                OutBuff = "ReadSFZ 异常:" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Builds a token request from the global user, institution and patient card, then hands it
        /// to ECReader, which calls center service "1161".
        /// </summary>
        public int ReadEC(out string OutBuff)
        {
            OutBuff = "";
            try
            {
                ECTokenData eCTokenData = new ECTokenData();
                eCTokenData.orgId = Variables.Global.inf.hospitalNO;
                eCTokenData.operatorId = Variables.Global.user.ID;
                eCTokenData.operatorName = Variables.Global.user.name;
                eCTokenData.officeId = Variables.Global.user.officeID;
                eCTokenData.officeName = Variables.Global.user.officeName;
                eCTokenData.businessType = Variables.Global.pat.card.ecBizType;

                // Serializing and then parsing back gives a JObject that can be nested, so the
                // request becomes {"InData":{"orgId":...,"businessType":...}}.
                string InData = JsonConvert.SerializeObject(eCTokenData);

                JObject joJson = new JObject(new JProperty("InData", JObject.Parse(InData)));

                ECReader eCReader = new ECReader();
                // Returns ECReader's code directly; on success OutBuff holds the reply's OutData
                // section as text.
                int rtn = eCReader.Read(joJson, out OutBuff);
                return rtn;
            }
            catch (Exception ex)
            {
                OutBuff = "ReadEC 异常:" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Sends an "ec.query" transaction and returns NationEcTrans's code and reply unchanged,
        /// without inspecting the reply JSON.
        /// </summary>
        public int ECQuery(out string OutBuff)
        {
            OutBuff = "";
            try
            {
                EcQueryData ecQueryData = new EcQueryData();
                ecQueryData.orgId = Variables.Global.inf.hospitalNO;
                ecQueryData.operatorId = Variables.Global.user.ID;
                ecQueryData.operatorName = Variables.Global.user.name;
                ecQueryData.officeId = Variables.Global.user.officeID;
                ecQueryData.officeName = Variables.Global.user.officeName;
                ecQueryData.businessType = Variables.Global.pat.card.ecBizType;

                NationECInput nationECInput = new NationECInput();
                nationECInput.data = ecQueryData;
                nationECInput.orgId = Variables.Global.inf.hospitalNO;
                nationECInput.transType = "ec.query";
                nationECInput.extra = "";

                NationECCodeAPI nationECCodeAPI = new NationECCodeAPI(Variables.Global.inf.ecURL);
                return nationECCodeAPI.NationEcTrans(nationECInput,out OutBuff);
            }
            catch (Exception ex)
            {
                OutBuff = "ECQuery 异常:" + ex.Message;
                return -1;
            }
        }


        /// <summary>
        /// No catch here: a JSON parse failure or an exception rethrown by NationEcTrans propagates
        /// to the caller.
        /// </summary>
        public int FaceRecognition(out string OutBuff)
        {
            Random random = new Random();
            int rInt = random.Next();

            // outBizNo is the 14-digit timestamp, then the hospital number, then the first five
            // digits of a random int; hospital "H01" with random 123456789 appends "H01" and then
            // "12345". It is kept on the global card so the check step reuses it.
            Variables.Global.pat.card.outBizNo = DateTime.Now.ToString("yyyyMMddHHmmss") + Variables.Global.inf.hospitalNO + rInt.ToString().Substring(0, 5);

            //1、人脸核验授权
            EcAuthData ecAuthData = new EcAuthData();
            ecAuthData.orgId = Variables.Global.inf.hospitalNO;
            ecAuthData.operatorId = Variables.Global.user.ID;
            ecAuthData.operatorName = Variables.Global.user.name;
            ecAuthData.officeId = Variables.Global.user.officeID;
            ecAuthData.officeName = Variables.Global.user.officeName;
            ecAuthData.businessType = Variables.Global.pat.card.ecBizType;
            ecAuthData.outBizNo = Variables.Global.pat.card.outBizNo;

            NationECInput nationECInput = new NationECInput();
            nationECInput.data = ecAuthData;
            nationECInput.orgId = Variables.Global.inf.hospitalNO;
            nationECInput.transType = "cn.nhsa.ec.auth";
            nationECInput.extra = "";

            NationECCodeAPI nationECCodeAPI = new NationECCodeAPI(Variables.Global.inf.ecURL);
            // The int status is discarded; success is judged from the reply's "code" field, so the
            // reply must be parseable JSON.
            _ = nationECCodeAPI.NationEcTrans(nationECInput, out OutBuff);

            if (JsonHelper.getDestValue(JObject.Parse(OutBuff), "code") != "0")
            {
                OutBuff = "调用刷脸认证接口" + nationECInput.transType + "失败：" + OutBuff;
                return -1;
            }

            // The authorization number from the first reply links the check request to this auth.
            string authNo = JsonHelper.getDestValue(JObject.Parse(OutBuff), "data.authNo");

            //2、人脸核验结果查验
            AuthCheckData authCheckData = new AuthCheckData();
            authCheckData.orgId = Variables.Global.inf.hospitalNO;
            authCheckData.operatorId = Variables.Global.user.ID;
            authCheckData.operatorName = Variables.Global.user.name;
            authCheckData.officeId = Variables.Global.user.officeID;
            authCheckData.officeName = Variables.Global.user.officeName;
            // Unlike the auth step, a null business type is replaced here with a fixed code.
            authCheckData.businessType = Variables.Global.pat.card.ecBizType??"01102";
            // The check carries the same outBizNo as the auth step, however long the auth took.
            authCheckData.outBizNo = Variables.Global.pat.card.outBizNo;
            authCheckData.authNo = authNo;

            // A fresh envelope over the same API instance; extra is left null here, whereas the
            // auth step sets it to "".
            nationECInput = new NationECInput();
            nationECInput.data = authCheckData;
            nationECInput.orgId = Variables.Global.inf.hospitalNO;
            nationECInput.transType = "cn.nhsa.auth.check";
            _ = nationECCodeAPI.NationEcTrans(nationECInput, out OutBuff);
            if (JsonHelper.getDestValue(JObject.Parse(OutBuff), "code") != "0")
            {
                OutBuff = "调用刷脸认证接口" + nationECInput.transType + "失败：" + OutBuff;
                return -1;
            }

            // Identity values from the check reply overwrite the global patient record, which
            // VerifyPin later reads.
            Variables.Global.pat.ecToken = JsonHelper.getDestValue(JObject.Parse(OutBuff), "data.ecToken");
            Variables.Global.pat.name = JsonHelper.getDestValue(JObject.Parse(OutBuff), "data.userName");
            Variables.Global.pat.IDType = JsonHelper.getDestValue(JObject.Parse(OutBuff), "data.idType");
            Variables.Global.pat.IDNO = JsonHelper.getDestValue(JObject.Parse(OutBuff), "data.idNo");
            Variables.Global.pat.insuplc_admdvs = JsonHelper.getDestValue(JObject.Parse(OutBuff), "data.insuOrg");
            // The ecToken doubles as the medical certificate number, and certType and certNO
            // mirror the ID type and number.
            Variables.Global.pat.mdtrtcertNO = Variables.Global.pat.ecToken;
            Variables.Global.pat.certType = Variables.Global.pat.IDType;
            Variables.Global.pat.certNO = Variables.Global.pat.IDNO;

            return 0;

        }

        /// <summary>
        /// Maps the flat input keys to notify fields; the amounts from the settlement reply are
        /// filled only when the state contains "SUCCESS", so a value such as "SETTLE_SUCCESS" also
        /// matches.
        /// </summary>
        public SettleNotifyData GetSettleNotifyData(JObject joIn, JObject joSettlementRtn)
        {
            SettleNotifyData settleNotifyData = new SettleNotifyData();
            settleNotifyData.outBizNo = JsonHelper.getDestValue(joIn, "outBizNo");
            settleNotifyData.medicalSettleState =JsonHelper.getDestValue(joIn, "medicalSettleState");
            settleNotifyData.authNo =JsonHelper.getDestValue(joIn, "authNo");
            settleNotifyData.totalFee = JsonHelper.getDestValue(joIn, "medfee_sumamt");
            settleNotifyData.bizType = JsonHelper.getDestValue(joIn, "bizType");
            settleNotifyData.idNo = JsonHelper.getDestValue(joIn, "idNo");
            settleNotifyData.userName = JsonHelper.getDestValue(joIn, "userName");
            // The settlement time is taken from the local clock at mapping time, not from either
            // input object.
            settleNotifyData.setlTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            settleNotifyData.hospitalName = Variables.Global.inf.hospitalNO;
            settleNotifyData.doctorName = JsonHelper.getDestValue(joIn, "doctorName");
            settleNotifyData.failReason = JsonHelper.getDestValue(joIn, "failReason");

            if (settleNotifyData.medicalSettleState.Contains("SUCCESS"))
            {
                settleNotifyData.medicalSettleNo = JsonHelper.getDestValue(joSettlementRtn, "setl_id");
                settleNotifyData.ownAmt = Variables.Global.Set.psnCashAmt.ToString();
                // Sums three values from the global settlement state and formats the total as
                // text.
                settleNotifyData.hifAmt = (Variables.Global.Set.psnAcctAmt + Variables.Global.Set.ybAmt +Variables.Global.Set.hospAmt).ToString();
                settleNotifyData.acctAmt = JsonHelper.getDestValue(joSettlementRtn, "acct_pay");
                settleNotifyData.hifpAmt = JsonHelper.getDestValue(joSettlementRtn, "hifp_pay");
                settleNotifyData.hifmiAmt = JsonHelper.getDestValue(joSettlementRtn, "hifob_pay");
                settleNotifyData.cvlservAmt = JsonHelper.getDestValue(joSettlementRtn, "cvlserv_pay");
                settleNotifyData.maAmt = JsonHelper.getDestValue(joSettlementRtn, "maf_pay");
                settleNotifyData.hosPreAmt = JsonHelper.getDestValue(joSettlementRtn, "hosp_part_amt");
                settleNotifyData.medOverLmtAmt = JsonHelper.getDestValue(joSettlementRtn, "overlmt_selfpay");
                // These two amounts are sent as empty strings rather than omitted.
                settleNotifyData.mafAmt = "";
                settleNotifyData.cvlservDedcAmt = "";
                settleNotifyData.balance = JsonHelper.getDestValue(joSettlementRtn, "balc");
            }
            return settleNotifyData;
        }

        /// <summary>
        /// Overwrites the operator fields with the global values, so anything the caller set for
        /// them is replaced.
        /// </summary>
        public int SettleNotify(SettleNotifyData settleNotifyData, out string OutBuff) {
            settleNotifyData.orgId = Variables.Global.inf.hospitalNO;
            settleNotifyData.operatorId = Variables.Global.user.ID;
            settleNotifyData.operatorName = Variables.Global.user.name;
            settleNotifyData.officeId = Variables.Global.user.officeID;
            settleNotifyData.officeName = Variables.Global.user.officeName;
            settleNotifyData.businessType = Variables.Global.pat.card.ecBizType;

            NationECInput nationECInput = new NationECInput();
            nationECInput.data = settleNotifyData;
            nationECInput.orgId = Variables.Global.inf.hospitalNO;
            nationECInput.transType = "cn.nhsa.settle.notify";
            nationECInput.extra = "";

            NationECCodeAPI nationECCodeAPI = new NationECCodeAPI(Variables.Global.inf.ecURL);
            _ = nationECCodeAPI.NationEcTrans(nationECInput, out OutBuff);

            // As in FaceRecognition, the reply's "code" field decides the result and the int
            // status from the call is ignored.
            if (JsonHelper.getDestValue(JObject.Parse(OutBuff), "code") != "0")
            {
                OutBuff = "调用刷脸认证接口" + nationECInput.transType + "失败：" + OutBuff;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Encrypts the password and key, sends them with the patient's credential fields as
        /// business "1002", then reduces the reply to a final code through parseComRtnValue.
        /// </summary>
        public int VerifyPin(string password,out string errMsg) {
            errMsg = "";
            int rtn = -1;
            // In starts as the password but is replaced by the request JSON before it is sent.
            string In= password;

            try
            {
                // These values come from the global patient record, which FaceRecognition fills
                // for face-verified patients.
                string mdtrt_cert_no = Variables.Global.pat.mdtrtcertNO;
                string mdtrt_cert_type = Variables.Global.pat.mdtrtcertType;
                string certno = Variables.Global.pat.certNO;
                string psn_cert_type = Variables.Global.pat.certType;
                string psn_no = Variables.Global.pat.psn_no;
                // The key is assigned on the shared global before both encryptions below read it.
                Variables.Global.inf.secretKey = "YOUR_SECRET_KEY";
                // The key is encrypted with itself, and the password with the same key.
                string secret_key = Common.SMLib.VerifyPasswordEncryptUtils.encrypt(
                    Variables.Global.inf.secretKey, Variables.Global.inf.secretKey);
                string ciphertext = Common.SMLib.VerifyPasswordEncryptUtils.encrypt(
                    password, Variables.Global.inf.secretKey);

                JObject joVerifyPin = new JObject();
                joVerifyPin["mdtrt_cert_no"] = mdtrt_cert_no;    //就诊凭证编号
                joVerifyPin["mdtrt_cert_type"] = mdtrt_cert_type;  //就诊凭证类型 02-电子凭证，03-身份证
                joVerifyPin["certno"] = certno;         //证件号码
                joVerifyPin["psn_cert_type"] = psn_cert_type;   //人员证件类型
                joVerifyPin["psn_no"] = psn_no;     //人员编号
                joVerifyPin["secret_key"] = secret_key;   //密钥
                joVerifyPin["ciphertext"] = ciphertext;   //密文

                In = joVerifyPin.ToString();

                InvokeComCenter2026 invokeComCenter = new InvokeComCenter2026();
                // When the code is 0, errMsg carries the reply JSON rather than an error, which is
                // why it is parsed next.
                rtn = invokeComCenter.Business("1002", ref In, ref errMsg);
                if (rtn != 0) {
                    return rtn;
                }

                JObject joRtn1 = JObject.Parse(errMsg);
                // The outer call's code is replaced by the code found inside the reply body.
                rtn = JsonHelper.parseComRtnValue(joRtn1, out errMsg);
                return rtn;
            }
            catch (Exception ex)
            {
                errMsg = "VerifyPin异常:" + ex.Message;
                return rtn;
            }
            finally
            {
                // Logs the final code and message on every path.
                Variables.Global.writeLog($"VerifyPin:{rtn}", "", errMsg);
            }
        }
    }

    /// <summary>
    /// Calls center service "1161" with the given request and returns the reply's OutData section
    /// as text.
    /// </summary>
    class ECReader
    {
        public int Read(JObject jo, out string msg)
        {
            msg = "";

            InvokeHelper invokeHelper = new InvokeHelper();
            JObject joBack = invokeHelper.invokeCenterService("1161", jo);

            // A nonzero parse result means the center refused; its message is prefixed and the
            // method returns -1.
            if (JsonHelper.parseCenterRtnValue(joBack, out string errMsg) != 0)
            {
                msg = "获取病人信息失败：" + errMsg;
                return -1;
            }

            // A reply without OutData throws here; ReadEC catches it.
            msg = joBack["OutData"].ToString();
            return 0;
        }
    }

    /// <summary>
    /// Request body for ReadEC; operatorId is object, so the global user ID is serialized as
    /// whatever type it has.
    /// </summary>
    class ECTokenData
    {
        public string orgId { get; set; }
        public string businessType { get; set; }
        public object operatorId { get; set; }
        public string operatorName { get; set; }
        public string officeId { get; set; }
        public string officeName { get; set; }
        public string deviceType { get; set; }
        public string extData { get; set; }
    }

    /// <summary>
    /// Holds the front-end server address for every transaction sent through this instance.
    /// </summary>
    class NationECCodeAPI
    {
        private string url { get; set; }

        public NationECCodeAPI(string _url)
        {
            url = _url;
        }

        /// <summary>
        /// 国家电子凭证组件调用
        /// </summary>
        /// <param name="strUrl">国家线医疗机构前置服务器地址</param>
        /// <param name="InData">输入参数，此处传输的是json字符串</param>
        /// <param name="OutData">调用结果返回信息，返回json串</param>
        /// <returns>返回码，"0000"表示成功</returns>
        [DllImport("NationECCode.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr NationEcTrans(StringBuilder strUrl, StringBuilder InData, StringBuilder OutData);

        /// <summary>
        /// Serializes the envelope, passes it with the address to the native call, and maps the
        /// returned status text to 0 or -1 while the reply JSON goes out through output.
        /// </summary>
        public int NationEcTrans(NationECInput nationECInput, out String output)
        {
            output = "";
            try
            {
                StringBuilder strUrl = new StringBuilder(url); // 国家线医疗机构前置服务器地址
                // data is declared as NationECData, but Json.NET serializes its runtime type, so
                // subclass fields such as outBizNo and authNo are included.
                StringBuilder InData = new StringBuilder(JsonConvert.SerializeObject(nationECInput));
                // The native side writes its reply into this capacity, which bounds the reply
                // length.
                StringBuilder OutData = new StringBuilder(40 * 1024); //20 * 2 * 1024
                IntPtr pIntPtr = NationEcTrans(strUrl, InData, OutData);
                output = OutData.ToString();//获取json文件内容

                // Only "0000" maps to 0; any other status gives -1, though output is filled either
                // way.
                string rtn = Marshal.PtrToStringAnsi(pIntPtr);
                if (rtn == "0000") { return 0; }
                else { return -1; }
            }
            catch (Exception ex)
            {
                // The message is appended for the log in finally before the exception is rethrown
                // to the caller.
                output = output + ex.Message;
                throw;
            }
            finally {
                // Logs the address, request JSON and reply on both the success and exception
                // paths.
                Variables.Global.writeLog("NationEcTrans(" + url + ")", JsonConvert.SerializeObject(nationECInput), output);
            }
        }
    }

    /// <summary>
    /// Envelope sent to NationEcTrans: data carries one of the NationECData subclasses and
    /// transType selects the transaction.
    /// </summary>
    class NationECInput
    {
        public string orgId { get; set; }
        public string transType { get; set; }
        public NationECData data { get; set; }
        public string extra { get; set; }
    }

    /// <summary>
    /// Operator and institution fields shared by every transaction body; the subclasses add fields
    /// specific to each transaction.
    /// </summary>
    class NationECData
    {
        public string orgId { get; set; }
        public string businessType { get; set; }
        public string businessInfo { get; set; }
        public object operatorId { get; set; }
        public string operatorName { get; set; }
        public string officeId { get; set; }
        public string officeName { get; set; }
        public string extData { get; set; }
    }

    /// <summary>
    /// Body of the "ec.query" transaction.
    /// </summary>
    class EcQueryData : NationECData
    {
        public string photoData { get; set; }
        public string deviceType { get; set; }
    }

    class QrcodeGetData : NationECData
    {
        public string outBizNo { get; set; }
        public string deviceType { get; set; }
    }
    
    /// <summary>
    /// Body of the auth transaction; outBizNo must match the later check request.
    /// </summary>
    class EcAuthData : NationECData{
        public string outBizNo { get; set; }
    }

    /// <summary>
    /// Body of the check transaction; authNo comes from the auth reply.
    /// </summary>
    class AuthCheckData : NationECData
    {
        public string outBizNo { get; set; }
        public string authNo { get; set; }
        public string deviceType { get; set; }
    }

    /// <summary>
    /// Body of the settle notify transaction; amounts are strings copied as text from the
    /// settlement reply or from formatted global values.
    /// </summary>
    class SettleNotifyData : NationECData
    {
        //人脸认证编号 ，设备认证编号
        public string outBizNo { get; set; }
        public string medicalSettleState { get; set; }
        public string authNo { get; set; }
        public string totalFee { get; set; }
        public string bizType { get; set; }
        public string idNo { get; set; }
        public string userName { get; set; }
        public string setlTime { get; set; }
        public string hospitalName { get; set; }
        public string doctorName { get; set; }
        public string failReason { get; set; }
        public string medicalSettleNo { get; set; }
        public string ownAmt { get; set; }
        public string hifAmt { get; set; }
        public string acctAmt { get; set; }
        public string hifpAmt { get; set; }
        public string hifmiAmt { get; set; }
        public string cvlservAmt { get; set; }
        public string maAmt { get; set; }
        public string hosPreAmt { get; set; }
        public string medOverLmtAmt { get; set; }
        public string mafAmt { get; set; }
        public string cvlservDedcAmt { get; set; }
        public string balance { get; set; }
    }
}
