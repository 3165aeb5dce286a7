/*
 * Performs no verification; Process ignores its input and always returns Success.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Helper;
using DordaVik.Variables;

namespace DordaVik.Business.Core.SelfServiceMachine.Process.ReadCard
{
    class VerifyCardPassword :AbstractProcess
    {
        public override CallResult Process(JObject input)
        {
            return Success();
        }
    }
}
