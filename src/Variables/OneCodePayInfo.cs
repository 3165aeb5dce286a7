/*
 * Holds the url, business system number and key for one-code payment.
 */
namespace DordaVik.Variables
{
    public struct OneCodePayInfo
    {
        public string url;
        public string businessSystemNO;
        public string businessSystemKey;
    }
}
