// Replacement for the insurance platform's services behind the kiosk's discharge-audit screen
// (src/Forms/DischargeAudit.cs): adds 09010078 (the fee lines uploaded for an admission) and
// 09010079 (its discharge-audit records) to Platform.Handlers; both read the tables of Platform.cs.
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace StubServers
{
    public static partial class Platform
    {
        [ModuleInitializer]
        internal static void AddDischargeAudit()
        {
            Handlers["09010078"] = p => Data(Rows(@"SELECT HisName, InsuCode, InsuName, Cnt, Pric, Sumamt, ChargeItemLevel, FullOwnPayAmount,
                OverLimitAmount, FeeOcurTime FROM BS_MedInsuFee WHERE " + Visit(P(p), out var a) + " ORDER BY ID", a));
            Handlers["09010079"] = p => Data(Rows("SELECT NodeType, State, UpdateTime, Content FROM BS_MedInsuDischargeAudit WHERE "
                + Visit(P(p), out var a) + " ORDER BY NodeType", a));
        }
    }
}
