/*
 * Declares an empty class with no members; nothing here runs or holds state.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard
{
    class GetPatMIFullInfo
    {
    }
}
