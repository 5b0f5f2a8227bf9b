using System.IO;
using DsmStandIn;

namespace NasDesk.Tests;

// The container restart keeps its receipt in settings.json under Settings.Folder.
[Collection(nameof(DataFolder))]
public class AdminTests
{
    /// <summary>
    /// Shorthand so every call can pass None instead of CancellationToken.None.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task EveryTabListsWhatTheNasHolds()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var service = new NasAdministration(client);
        var names = new Dictionary<AdministrationPage, string[]>();
        // Every AdministrationPage value is visited, so a new enum member makes this test require
        // both Supports and a listing for it.
        foreach (var page in Enum.GetValues<AdministrationPage>())
        {
            Assert.True(service.Supports(page));
            names[page] = (await service.ListAsync(page, None)).Select(row => row.Name).ToArray();
        }
        Assert.Equal(["web", "db"], names[AdministrationPage.Containers]);
        Assert.Equal(["webstack"], names[AdministrationPage.Projects]);
        Assert.Equal(["Evening beep", "Empty recycle bins", "Auto block cleanup"], names[AdministrationPage.Schedule]);
        Assert.Equal(["Replace drive 2", "Team day"], names[AdministrationPage.Calendar]); // the next seven days only
        Assert.Equal(["photos"], names[AdministrationPage.Drive]);
    }

    [Fact]
    public async Task ARestartKeepsItsReceiptUntilTheNewStartTimeIsSeen()
    {
        // Only this test saves settings, which is why it alone takes a DataFolder before starting
        // the NAS.
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var settings = For(nas);
        var service = new NasAdministration(client);
        var rows = await service.ListAsync(AdministrationPage.Containers, None);
        var web = rows.Single(row => row.Name == "web");
        Assert.True(NasAdministration.CanRestart(web));
        Assert.False(NasAdministration.CanRestart(rows.Single(row => row.Name == "db"))); // not running

        // The Reserve callback runs inside RestartAsync and stores a receipt keyed by address,
        // user and container, holding the start time of the row it was given.
        Assert.True(await service.RestartAsync(web, None, () => ContainerRestartReceipt.Reserve(settings, client.Address, nas.User, web)));
        // Settings.Load reads the saved file again, which proves the receipt was written to disk
        // and not only held in the settings object.
        var receipt = ContainerRestartReceipt.Get(Settings.Load(), client.Address, nas.User, web.Id);
        Assert.Equal(web.Started, receipt?.Started);
        // While a receipt for this container is pending, a second Reserve is refused.
        Assert.Throws<InvalidOperationException>(() => ContainerRestartReceipt.Reserve(settings, client.Address, nas.User, web));
        // The old start time no longer matches the container: no second restart from a stale row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestartAsync(web, None));

        // What the window's list does: a later start time releases the receipt.
        var restarted = (await service.ListAsync(AdministrationPage.Containers, None)).Single(row => row.Id == web.Id);
        // The restart gave the container a newer Started value, which is the signal that lets the
        // receipt go.
        Assert.True(restarted.Started > receipt!.Started);
        ContainerRestartReceipt.Release(settings, receipt);
        // After Release nothing is pending on disk.
        Assert.Empty(Settings.Load().PendingContainerRestarts);
    }

    [Fact]
    public async Task TasksSwitchOffAndOnChangeTheirStartTimeAndShowTheirLastRun()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var service = new NasAdministration(client);
        var activation = new ScheduleActivation(client);
        var rows = await service.ListAsync(AdministrationPage.Schedule, None);
        var locked = rows.Single(row => row.Name == "Auto block cleanup");
        // An uneditable task offers neither a switch nor a start-time change, so both properties
        // are null.
        Assert.Null(locked.Activation); // a task that cannot be edited offers neither change
        Assert.Null(locked.ScheduleTask);

        var recycle = rows.Single(row => row.Name == "Empty recycle bins").Activation!;
        Assert.False(recycle.Enabled);
        // ChangeAsync flips the task's enabled state and returns the freshly listed rows. Row "2"
        // is the recycle-bin task, now enabled.
        var after = await activation.ChangeAsync(recycle, None);
        var on = after!.Single(row => row.Id == "2");
        Assert.True(on.Activation!.Enabled);
        Assert.Equal(UiText.Get("Ops.Enabled"), on.State);
        // Switching the enabled row again turns the task off.
        Assert.False((await activation.ChangeAsync(on.Activation, None))!.Single(row => row.Id == "2").Activation!.Enabled);
        // on.Activation still says enabled while the NAS now says off, so reusing it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => activation.ChangeAsync(on.Activation, None)); // stale

        var schedule = new ScheduleManagement(client);
        var beep = rows.Single(row => row.Name == "Evening beep").ScheduleTask!;
        var time = await schedule.ReadAsync(beep, None);
        Assert.Equal(new TimeOnly(21, 0), time.Start);
        // Asking for the start time that is already set throws ArgumentOutOfRangeException rather
        // than sending a change.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => schedule.ChangeAsync(time, time.Start, None));
        Assert.True(await schedule.ChangeAsync(time, new TimeOnly(22, 30), None));
        Assert.Equal(new TimeOnly(22, 30), (await schedule.ReadAsync(beep, None)).Start);
        // The listing's Detail shows the new time in the current culture's short format. The date
        // part of the DateTime only serves to format 22:30.
        Assert.Contains(new DateTime(1, 1, 1, 22, 30, 0).ToString("t", System.Globalization.CultureInfo.CurrentCulture), (await service.ListAsync(AdministrationPage.Schedule, None)).Single(row => row.Id == "1").Detail);
        // time still holds the 21:00 read from before the change, so a change based on it is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => schedule.ChangeAsync(time, new TimeOnly(23, 0), None)); // read before the change

        Assert.Equal(UiText.Format("Ops.LastRun", "2023-11-15 22:13", "stop", "1"), await service.LastRunAsync("1", None));
        Assert.Equal(UiText.Get("Ops.NoHistory"), await service.LastRunAsync("2", None));
        // An id that is not a plain value is rejected with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.LastRunAsync("1 OR 2", None));
    }

    [Fact]
    public async Task ASharedFolderAndAGroupAreCreatedAndInvalidNamesRefused()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var shares = new ShareManagement(client);
        Assert.Equal(["/volume1"], await shares.VolumesAsync(None));
        Assert.True(await shares.CreateShareAsync("media", "/volume1", None));
        Assert.True(Directory.Exists(nas.LocalPath("/media")));
        // A created share is listed on its volume with a non-empty UUID.
        Assert.Contains((await shares.SharesAsync(None)), share => share is { Name: "media", Volume: "/volume1", Uuid.Length: > 0 });
        // The callback passed to ShareAdministration returns true here.
        var listed = await new ShareAdministration(client, () => true).LoadAsync(None);
        // The creator becomes the owner and gets read-write.
        Assert.Equal(("/media", nas.User, "RW", true), listed.Where(item => item.Name == "media").Select(item => (item.Path, item.Owner, item.ShareRight, item.Write)).Single());

        // "Media" counts as the existing "media", so the name check ignores case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shares.CreateShareAsync("Media", "/volume1", None)); // exists
        await Assert.ThrowsAsync<ArgumentException>(() => shares.CreateShareAsync("a/b", "/volume1", None));
        // A 33-character name is too long.
        await Assert.ThrowsAsync<ArgumentException>(() => shares.CreateShareAsync(new string('x', 33), "/volume1", None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => shares.CreateShareAsync("other", "/volume2", None)); // no such volume

        Assert.True(await shares.CreateGroupAsync("media-team", None));
        Assert.Contains(await shares.GroupsAsync(None), group => group.Name == "media-team");
        await Assert.ThrowsAsync<ArgumentException>(() => shares.CreateGroupAsync("team$", None)); // $ only ends a share name
        // "Family" collides with the existing "family" group, again ignoring case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shares.CreateGroupAsync("Family", None));
    }

    [Fact]
    public async Task MembershipAndAGroupRightChangeWhatAUserCanDo()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var service = new ShareManagement(client);
        var groups = await service.GroupsAsync(None);
        var family = groups.Single(group => group.Name == "family");
        var bob = (await service.MembershipAsync(family, None)).Single(account => account.Name == "bob");
        Assert.False(bob.IsMember);
        // ChangeMembershipAsync toggles the account from the IsMember value it was read with. Here
        // bob goes from out to in.
        Assert.True(await service.ChangeMembershipAsync(family, bob, nas.User, None));
        Assert.Contains(new GroupAccount("bob", true), await service.MembershipAsync(family, None));
        // Passing IsMember true removes bob again.
        Assert.True(await service.ChangeMembershipAsync(family, bob with { IsMember = true }, nas.User, None));
        Assert.Contains(new GroupAccount("bob", false), await service.MembershipAsync(family, None));
        var administrators = groups.Single(group => group.Name == "administrators");
        Assert.Contains(new GroupAccount(nas.User, true), await service.MembershipAsync(administrators, None)); // on both pages
        // Removing the signed-in account from administrators is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ChangeMembershipAsync(administrators, new(nas.User, true), nas.User, None));

        var photos = (await service.SharesAsync(None)).Single(share => share.Name == "photos");
        // family has no rule on photos yet, shown as Unassigned.
        var before = (await service.AssignmentsAsync(photos, SharePrincipal.Group, None)).Single(rule => rule.Name == "family");
        Assert.Equal(ShareRight.Unassigned, before.Right);
        Assert.True(await service.SetRightAsync(photos, SharePrincipal.Group, before, ShareRight.ReadWrite, None));
        Assert.Contains(new ShareAssignment("family", ShareRight.ReadWrite), await service.AssignmentsAsync(photos, SharePrincipal.Group, None));
        // before still says Unassigned while the rule is now ReadWrite, so it is refused as stale.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetRightAsync(photos, SharePrincipal.Group, before, ShareRight.Deny, None)); // stale

        var reader = new UserAccessReader(client, client.UsesJsonArguments);
        Assert.Equal(["admin", "anna", "bob", "guest"], await reader.UsersAsync(None));
        var annaGroups = await reader.GroupsAsync("anna", None);
        Assert.Equal(["family", "users"], annaGroups);
        // The backup_manager grant carries "family", one of anna's groups from the line above,
        // while file_service carries null.
        Assert.Equal([new UserRoleGrant("backup_manager", "family"), new UserRoleGrant("file_service", null)], await reader.RolesAsync("anna", annaGroups, None));
        Assert.Equal("Backup manager", (await reader.RoleCatalogAsync(None))["backup_manager"].Title);
        // For photos the two rights read ReadOnly then ReadWrite. Anna is in family, which got
        // ReadWrite above. home shows Unassigned for both.
        Assert.Equal([new UserShareAccess("home", ShareRight.Unassigned, ShareRight.Unassigned), new UserShareAccess("photos", ShareRight.ReadOnly, ShareRight.ReadWrite)],
            await reader.SharesAsync("anna", None));
    }
}
