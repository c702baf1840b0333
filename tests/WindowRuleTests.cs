/*
 * Checks the claims window's tab choice, blocker lines, button enabling, button-row wrapping,
 * narrow layout and server re-queries against the text that Screen prints. In that text an open
 * tab is wrapped in asterisks, a button in brackets with " (disabled)" when it can't be used, and
 * a selected row is marked with ">".
 */
using Vintagestory;
using Vintagestory.API.Client;
using Xunit;

namespace AegisClaims.Tests;

/// The rules the claims window rests on.
public class WindowRuleTests
{
    [Fact]
    public void TabsAreShownAsNationsGroupsAndThePlayersGroupsSay()
    {
        // With nations and groups both switched off the Nation tab is gone and My Towns opens
        // first, yet the Groups tab still shows.
        using var noNations = TestWorld.Open(server => { server.Catalog.UseNations = false; server.Catalog.AllowGroups = false; });
        Assert.Contains("Towns Groups *My Towns*", noNations.Screen());
        // Once groups are switched off and the first group is prepared, the Groups tab disappears
        // while the Nation tab returns.
        using var noGroups = TestWorld.Open(server => { server.Catalog.AllowGroups = false; server.Overview.Groups[0].Prepared = true; });
        Assert.Contains("*Nation* Towns My Towns", noGroups.Screen());
    }

    [Fact]
    public void BlockersAreListedWithTheirReasonAndDisableTheirButtons()
    {
        using var game = TestWorld.Open();
        var nation = game.Screen();
        // A blocker is printed as the button's label, a colon and its reason.
        Assert.Contains("Release this chunk: the capital's chunks stay with the nation", nation);
        Assert.Contains("[Release this chunk] (disabled)", nation);
        // The line break right after the label proves that Claim this chunk carries no disabled
        // mark.
        Assert.Contains("[Claim this chunk]\n", nation);
        game.ClickTab("My Towns");
        game.ClickRow("Dawnhold");
        var town = game.Screen();
        Assert.Contains("Claim this chunk: no claims left", town);
        Assert.Contains("[Claim this chunk] (disabled)", town);
        // Set spawn has no blocker here, so no line for it appears.
        Assert.DoesNotContain("Set spawn:", town);
    }

    [Fact]
    public void ButtonsFollowThePermissionsAndAPendingActionDisablesThemUntilItsResult()
    {
        using var game = TestWorld.Open();
        game.ClickTab("Towns");
        game.ClickRow("Riverford");
        Assert.DoesNotContain("[Rename]", game.Screen());
        game.ClickTab("My Towns");
        game.ClickRow("Dawnhold");
        game.Click("Leave");
        // Answering No to the Leave confirmation sends nothing.
        game.Click("No");
        Assert.Empty(game.Actions());
        // Pausing holds the reply back, so Set spawn stays pending and Rename shows as disabled.
        game.Paused = true;
        game.Click("Set spawn");
        Assert.Contains("[Rename] (disabled)", game.Screen());
        // This second click, made while the first is still pending, must send nothing: once the
        // reply is delivered exactly one SetSpawn action exists.
        game.Click("Set spawn");
        game.Paused = false;
        game.Deliver();
        Assert.Equal(ClaimsUiOp.SetSpawn, Assert.Single(game.Actions()).Op);
        Assert.Contains("[Rename]\n", game.Screen());
    }

    [Fact]
    public void TheMemberButtonsFollowTheChosenMembersRole()
    {
        using var game = TestWorld.Open();
        game.ClickTab("My Towns");
        game.ClickRow("Dawnhold");
        game.Click("Members (2)");
        // The Player row offers no Remove button, while Ada, a member without office, gets Make
        // officer but not Revoke officer.
        game.ClickRow("Player");
        Assert.DoesNotContain("[Remove]", game.Screen());
        game.ClickRow("Ada");
        var screen = game.Screen();
        Assert.Contains("[Make officer]", screen);
        Assert.DoesNotContain("[Revoke officer]", screen);
        game.Click("Make leader");
        Assert.Contains("Make Ada leader of Dawnhold? You become a Citizen.", game.Screen());
        game.Click("Yes");
        var action = game.Actions().Last();
        // The transfer names group 1, town t1 and the lowercase uid ada, not the shown name Ada.
        Assert.Equal((ClaimsUiOp.Transfer, 1, "t1", "ada"), (action.Op, action.GroupId, action.TownId, action.PlayerUid));
    }

    [Fact]
    public void ButtonRowsWrapWithinTheirPanel()
    {
        using var game = TestWorld.Open();
        var buttons = game.Top.SingleComposer.Elements.OfType<GuiElementTextButton>()
            .Where(button => button.Text != "Close").Select(button => button.Bounds).ToList();
        // No button may reach past 860 along x.
        Assert.All(buttons, bounds => Assert.True(bounds.fixedX + bounds.fixedWidth <= 860));
        // The first button always starts at x 0, so only a later button at x 0 marks a wrapped
        // row.
        var wrapped = buttons.Skip(1).Where(bounds => bounds.fixedX == 0).ToList();
        Assert.NotEmpty(wrapped);
        // Each wrapped row starts 33 below the button before it.
        Assert.All(wrapped, bounds => Assert.Equal(33, bounds.fixedY - buttons[buttons.IndexOf(bounds) - 1].fixedY));
    }

    [Fact]
    public void ANarrowWindowShowsTheListOrTheDetailWithBack()
    {
        var game = ExampleWorld.Start();
        // The 800 by 600 bounds are set before joining, so the window is built for a narrow
        // screen.
        game.Client.Gui.WindowBounds = ElementBounds.Fixed(0, 0, 800, 600);
        game.Join();
        game.PressKey(GlKeys.L);
        game.ClickTab("My Towns");
        // Only the list is shown, so the detail placeholder is absent; picking Dawnhold swaps the
        // list for its detail, and Back brings the list back with Dawnhold still selected.
        Assert.DoesNotContain("Select an entry.", game.Screen());
        game.ClickRow("Dawnhold");
        Assert.DoesNotContain("- Wanderers", game.Screen());
        game.Click("Back");
        Assert.Contains("> Dawnhold", game.Screen());
        game.Dispose();
    }

    [Fact]
    public void TheDirectorySearchAndTheStaffSelectorAskTheServerAgain()
    {
        using var game = TestWorld.Open(server => server.Catalog.CanPaint = true);
        game.ClickTab("Towns");
        // Upper-case "RIVER" still finds Riverford and drops Dawnhold from the list.
        game.Type("search", "RIVER");
        Assert.DoesNotContain("- Dawnhold", game.Screen());
        Assert.Contains("- Riverford", game.Screen());
        game.Pick("n1");
        // Picking nation n1 as staff sends fresh requests, and the last three all carry that
        // nation.
        Assert.All(game.Sent.OfType<ClaimsUiRequest>().TakeLast(3), request => Assert.Equal("n1", request.StaffNationId));
        Assert.Contains("{Staff: Aurora}", game.Screen());
    }
}
