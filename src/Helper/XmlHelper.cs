/*
 * Declares a public class with no members.
 */
namespace DordaVik.Helper
{
    public class XmlHelper
    {
    }
}
