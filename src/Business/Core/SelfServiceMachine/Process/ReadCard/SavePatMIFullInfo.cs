/*
 * Declares an abstract process step with no members of its own, so it cannot be instantiated.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard
{
    abstract class SavePatMIFullInfo :AbstractProcess
    {
    }
}
