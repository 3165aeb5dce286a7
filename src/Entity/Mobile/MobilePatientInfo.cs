/*
 * Declares an empty class with no members.
 */
namespace DordaVik.Entity.Mobile
{
    class MobilePatientInfo
    {
    }
}
