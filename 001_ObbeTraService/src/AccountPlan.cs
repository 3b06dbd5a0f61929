using System;
using System.Collections.Generic;
using System.Linq;

namespace ObbeTra.Service;

/// <summary>A local Windows account as the setup lists it.</summary>
public sealed record LocalUser(string Name, bool IsAdministrator, bool IsBuiltin, bool IsEnabled);

public enum DemotionOutcome { Possible, AlreadyStandard, Block }

public sealed record DemotionCheck(DemotionOutcome Outcome, string Reason);

/// <summary>Whether an account may be made standard (no administrator rights) without locking the machine.</summary>
public static class AccountPlan
{
    public static DemotionCheck Evaluate(IEnumerable<LocalUser> users, string name)
    {
        var all = users.ToList();
        var user = all.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        if (user is null)
            return new(DemotionOutcome.Block, "لا يوجد حساب بهذا الاسم على هذا الكمبيوتر.");
        if (user.IsBuiltin)
            return new(DemotionOutcome.Block, "هذا حساب مدمج في ويندوز ولا يُحوَّل.");
        if (!user.IsAdministrator)
            return new(DemotionOutcome.AlreadyStandard, "«" + user.Name + "» حساب قياسي أصلًا.");
        if (!all.Any(u => u != user && u.IsAdministrator && u.IsEnabled))
            return new(DemotionOutcome.Block, "هذا آخر حساب مسؤول مفعّل، وتحويله إلى قياسي يقفل إدارة الجهاز.");
        return new(DemotionOutcome.Possible, "");
    }
}
