/*
 * Declares nine operations, each taking one string and returning one string; an implementing class
 * must provide all of them.
 */
using System;

namespace DordaVik
{
    /// <summary>
    /// HIS调用的医保接口
    /// </summary>
    public interface IInsuBusiness
    {
        String Init(String InParam);
        String GetPatientInfo(String InParam);
        String Register(String InParam);
        String FeeUpload(String InParam);
        String Settlement(String InParam);
        String AgentFun(String InParam);
        String Download(String InParam);
        String PlatformDirectConnect(String InParam);
        string SelfServiceMachine(string InParam);
    }
}
