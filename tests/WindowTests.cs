/*
 * Plays the claims window through hotkey, chat command, clicks, typing and the character tab, then
 * checks both the actions sent to the server and what the window shows afterwards. Start leaves
 * the window closed, while Open begins with it already shown, and Actions lists the requests the
 * server took in order. A form's success returns to the window with the new entry selected, while
 * an error reply keeps the form open with a message.
 */
using Vintagestory;
using Vintagestory.API.Client;
using Xunit;

namespace AegisClaims.Tests;

/// The claims window, its forms, the character tab and show-on-map, played from the player's input.
public class WindowTests
{
    [Fact]
    public void LShowsTheSeededNationAndClosesTheWindowAgain()
    {
        using var game = TestWorld.Start();
        game.PressKey(GlKeys.L);
        var screen = game.Screen();
        Assert.Contains("*Nation* Towns Groups My Towns", screen);
        Assert.Contains("Aurora", screen);
        Assert.Contains("Location: Dawnhold, capital of Aurora", screen);
        // Pressing L again closes the window, and the last request sent is marked Closed.
        game.PressKey(GlKeys.L);
        Assert.Null(game.Top);
        Assert.True(game.Sent.OfType<ClaimsUiRequest>().Last().Closed);
        // The chat command, given with spaces and mixed case, opens the window once more.
        Assert.False(game.Chat(" /ClaimsUI "));
        Assert.IsType<GuiDialogClaims>(game.Top);
    }

    /// Opens the found-town form from the Wanderers group's detail page.
    private static void openFoundForm(StandInGame game)
    {
        game.ClickTab("Groups");
        game.ClickRow("Wanderers");
        game.Click("Found town");
    }

    [Fact]
    public void FoundingATownFromAGroupLandsOnMyTownsWithTheNewTownSelected()
    {
        using var game = TestWorld.Open();
        openFoundForm(game);
        Assert.Contains("# Found a town", game.Screen());
        // The surrounding spaces are trimmed, so the server gets "Newtown".
        game.Type("name", " Newtown ");
        game.PickColor(2);
        game.Click("Found");
        var found = game.Actions().Last();
        // Group 3 is the one behind the Wanderers row, and colour choice 2 is sent as 0xffee00.
        Assert.Equal((ClaimsUiOp.FoundTown, 3, "Newtown", 0xffee00), (found.Op, found.GroupId, found.Name, found.Color));
        Assert.IsType<GuiDialogClaims>(game.Top);
        var screen = game.Screen();
        Assert.Contains("*My Towns*", screen);
        Assert.Contains("> Newtown", screen);
        Assert.Contains("Your role: Leader", screen);
    }

    [Fact]
    public void ANewGroupLandsOnGroupsAndANewSettlementOnMyTownsWithItSelected()
    {
        // Towns and groups are cleared first, so the two new entries are the only rows on their
        // tabs.
        using var game = TestWorld.Open(server => { server.Overview.Towns.Clear(); server.Overview.Groups.Clear(); });
        game.ClickTab("Groups");
        game.Click("New group");
        game.Type("name", "Band");
        game.Click("Create");
        Assert.Contains("*Groups*", game.Screen());
        Assert.Contains("> Band", game.Screen());
        game.ClickTab("My Towns");
        game.Click("Start a settlement");
        game.Type("name", "Camp");
        game.Click("Start");
        Assert.Contains("*My Towns*", game.Screen());
        Assert.Contains("> Camp", game.Screen());
        // Exactly these two actions are sent, in this order.
        Assert.Equal([ClaimsUiOp.CreateGroup, ClaimsUiOp.StartSettlement], game.Actions().Select(action => action.Op));
    }

    [Fact]
    public void TheNameFormShowsAnErrorAndTakesTheNewLocationFromAMovedAnswer()
    {
        using var game = TestWorld.Open(server => server.Errors[ClaimsUiOp.FoundTown] = "moved");
        openFoundForm(game);
        // Moving the player before the click makes the "moved" error answer carry the new place.
        game.ClaimsServer().Overview.Here = new() { Kind = ClaimsHereKind.Wilderness };
        game.Click("Found");
        Assert.Contains("You moved: check the new place and save again.", game.Screen());
        game.Click("Found");
        // The second try sends the place taken from that answer, here wilderness.
        Assert.Equal(ClaimsHereKind.Wilderness, game.Actions().Last().Here.Kind);
    }

    [Fact]
    public void TheDescriptionFormSendsOneLine()
    {
        using var game = TestWorld.Open();
        game.Click("Edit description");
        // Line breaks and spare spaces collapse: "Hi \n\n there " is sent as "Hi there" in the
        // Name field, with nation n1.
        game.Type("description", "Hi \n\n there ");
        game.Click("Save");
        var action = game.Actions().Last();
        Assert.Equal((ClaimsUiOp.SetNationDescription, "n1", "Hi there"), (action.Op, action.NationId, action.Name));
        Assert.IsType<GuiDialogClaims>(game.Top);
    }

    [Fact]
    public void InvitingAPlayerSendsInviteWithTheGroupAndThePlayerAndShowsTheStatus()
    {
        using var game = TestWorld.Open();
        game.ClickTab("My Towns");
        game.ClickRow("Dawnhold");
        game.Click("Members (2)");
        game.Click("Invite");
        // Searching "br" leaves Bram and hides Cora, and clicking Bram's row sends the invite at
        // once.
        game.Type("search", "br");
        Assert.DoesNotContain("Cora", game.Screen());
        game.ClickRow("Bram");
        var invite = game.Actions().Last();
        Assert.Equal((ClaimsUiOp.Invite, 1, "bram"), (invite.Op, invite.GroupId, invite.PlayerUid));
        // The status line is read with Print on the top dialog.
        Assert.Contains("Invitation sent.", game.Top.Print());
    }

    [Fact]
    public void TheCharacterTabSumsUpAndItsButtonOpensTheWindow()
    {
        using var game = TestWorld.Start();
        game.CharacterDialog.TryOpen();
        game.ClickTab("Claims");
        // The tab sums up nation, town and next spawn, one per line.
        Assert.Contains("Nation: Aurora\nTown: Dawnhold\nNext spawn: Dawnhold", game.Screen());
        game.Click("Open claims");
        Assert.IsType<GuiDialogClaims>(game.Top);
        game.Top.TryClose();
        // Closing the window and then leaving the Claims tab still ends on a request marked
        // Closed.
        game.ClickTab("Character");
        Assert.True(game.Sent.OfType<ClaimsUiRequest>().Last().Closed);
    }

    [Fact]
    public void TheCapitalButtonCentresTheMapOrNamesTheOtherDimension()
    {
        using var game = TestWorld.Open(server => server.Overview.Capital = new() { X = 400, Z = -96 });
        // The capital sits at X 400 and Z -96, and Show capital opens the map centred there.
        game.Click("Show capital");
        Assert.True(game.Maps.IsOpened);
        Assert.Equal((400, -96), (game.Map.CenterX, game.Map.CenterZ));

        // With the capital in dimension 2 the button is replaced by a disabled one that names that
        // dimension.
        using var elsewhere = TestWorld.Open(server => server.Overview.Capital.Dimension = 2);
        Assert.Contains("[In dimension 2] (disabled)", elsewhere.Screen());
    }
}
