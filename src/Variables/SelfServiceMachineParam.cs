/*
 * Carries a redirect flag and a card type string as one value.
 */
namespace DordaVik.Variables
{
    public struct SelfServiceMachineParam
    {
        // 是否该直接跳转至该个性化界面
        public bool isNeedRedirect;

        public string cardType;
    }
}
