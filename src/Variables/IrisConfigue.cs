/*
 * Holds an ip, a url and an authorization string as one value.
 */
namespace DordaVik.Variables
{
    public struct IrisConfigue
    {
        public string ip;
        public string url;
        public string authorization;
    }
}
