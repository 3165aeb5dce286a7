namespace DordaVik.Variables
{
    /// <summary>
    /// Trigger scenario codes sent with pre-check and in-process analysis, one per business step;
    /// unset fields stay null.
    /// </summary>
    public struct PreAndInProcessAnalysises
    {
        //门(急)诊登记发起场景           regTrigScen       门(急)诊登记信息上传
        public string OPRegTrigScen;

        //门(急)挂号收费发起场景     chrgRegiTrigScen  门(急)诊收费挂号
        public string OPChargeRegistrationTrigScen;

        //住院登记发起场景           regTrigScen       住院登记信息上传
        public string IPRegTrigScen;

        //住院挂号收费发起场景         chrgRegiTrigScen  住院挂号收费上传
        public string IPChargeRegistrationTrigScen;

        //住院医嘱发送发起场景         ordSendTrigScen   住院诊疗项目上传
        public string IPOrderTrigScen;

        //门(急)诊结算发起场景        ordStlTrigScen    门(急)诊先结算
        public string OPSetTrigScen;

        //门（急）诊预结算发起场景       preStlTrigScen    门（急）诊预结算
        public string OPPreSetTrigScen;

        //住院结算发起场景          ordStlTrigScen    住院后结算
        public string IPSetTrigScen;

        //住院预结算发起场景        preStlTrigScen    住院预结算
        public string IPPreSetTrigScen;

        //门(急)诊医嘱发送发起场景          ordSendTrigScen  门诊诊疗项目上传
        public string OPOrderTrigScen;

        //医保类型 1 普通 2 慢病 4 门特
        public string MedInsType;

        //医药机构等级
        public string MedInsLevel;

        //门诊医疗类别
        public string OPMedType;

        //住院医疗类别
        public string IPMedType;
    }
}
