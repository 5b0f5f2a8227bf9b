/*
 * Keeps one NAS login active in the settings and the other saved logins in OtherNas, and switches
 * between them. Login and Select both capture the outgoing login and pass it to Store with the
 * incoming one. Store rebuilds the saved list, applies the incoming login and saves. Store and
 * Forget put back the previous active login and saved list if Save throws, then rethrow.
 */
namespace NasDesk;

/// <summary>
/// Saved logins for the NAS list. The active login lives in the settings,
/// the others are kept in the saved list.
/// </summary>
public static class NasAccounts
{
    public static void Login(
        Settings settings, Session session, string fingerprint, bool remember, Session previous)
    {
        NasAccount before = NasAccount.Capture(settings, previous);
        NasAccount target = new(session.Address, session.User, fingerprint);
        if (!target.IsValid())
        {
            throw new InvalidOperationException(UiText.Get("Fleet.Invalid"));
        }

        // Reuses the outgoing login or a saved entry for the same login when one exists, so its
        // other properties carry over; only the two session fields are replaced, and a login that
        // is not remembered gets an empty protected session.
        NasAccount existing = before.SameLogin(target)
            ? before
            : Array.Find(settings.OtherNas, target.SameLogin);
        NasAccount current = (existing ?? target) with
        {
            RememberSession = remember,
            ProtectedSession = remember ? Settings.ProtectSession(session) : "",
        };
        Store(settings, before, current);
    }

    public static void Select(Settings settings, NasAccount saved, Session previous)
    {
        // The entry must equal a list member by record equality, not just share its login, so a
        // copy whose fields differ from the stored one is rejected.
        if (!Array.Exists(settings.OtherNas, item => item == saved) || !saved.IsValid())
        {
            throw new InvalidOperationException(UiText.Get("Fleet.Invalid"));
        }

        Store(settings, NasAccount.Capture(settings, previous), saved);
    }

    /// <summary>
    /// Moves the outgoing login into the saved list, makes the next one
    /// active and rolls back on a failed save.
    /// </summary>
    private static void Store(Settings settings, NasAccount current, NasAccount next)
    {
        NasAccount[] originalOtherNas = settings.OtherNas;
        // Drops invalid entries and any entry for the incoming address and user, then appends the
        // outgoing login last so it moves to the end and is not duplicated.
        bool Kept(NasAccount item) =>
            item.IsValid() && (item.Address != next.Address || item.User != next.User);
        List<NasAccount> rest = originalOtherNas
            .Where(item => Kept(item) && !item.SameLogin(current))
            .ToList();
        if (Kept(current))
        {
            rest.Add(current);
        }

        settings.OtherNas = rest.ToArray();
        next.Apply(settings);
        try
        {
            settings.Save();
        }
        catch
        {
            current.Apply(settings);
            settings.OtherNas = originalOtherNas;
            throw;
        }
    }

    public static void Forget(Settings settings, NasAccount saved)
    {
        NasAccount[] backup = settings.OtherNas;
        // Removes every entry with the same login as saved; the active login is left as it is.
        settings.OtherNas = [.. backup.Where(item => !item.SameLogin(saved))];
        try
        {
            settings.Save();
        }
        catch
        {
            settings.OtherNas = backup;
            throw;
        }
    }
}
