/*
 * Shows a searchable list for inviting players to a group or, when settlements is true, inviting
 * towns; the view and op follow from that flag. On open, on each search change and after each
 * invite result, it calls RequestUi. The resulting UiChanged event rebuilds the whole composer
 * from claims.Candidates. Clicking either side of a cell sends Invite (group id plus player uid)
 * or InviteSettlement (town id), unless an action is pending. The matching result sets the status
 * line and re-requests the list.
 */
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace AegisClaims;

public class GuiDialogClaimsInvite : GuiDialog
{
    const double width = 360;
    const double listHeight = 220;
    const double scrollbarWidth = 20;
    readonly ClaimsSystem claims;
    readonly int groupId;
    readonly bool settlements;
    readonly string title;
    /// <summary>
    /// Both properties derive from the same flag, so the view requested and the result op filtered
    /// on always match.
    /// </summary>
    ClaimsUiView view => settlements ? ClaimsUiView.SettlementCandidates : ClaimsUiView.Candidates;
    ClaimsUiOp op => settlements ? ClaimsUiOp.InviteSettlement : ClaimsUiOp.Invite;
    string search = "";
    string status = "";
    public override string ToggleKeyCombinationCode => null;
    public GuiDialogClaimsInvite(ICoreClientAPI capi, ClaimsSystem claims, int groupId, string name, bool settlements = false)
        : base(capi)
    {
        this.claims = claims;
        this.groupId = groupId;
        this.settlements = settlements;
        title = Lang.Get("aegisclaims:invite-title", name);
        compose();
    }
    public override void OnGuiOpened()
    {
        claims.UiChanged += onChanged;
        claims.UiResult += onResult;
        claims.RequestUi(view, groupId, "", search);
    }
    public override void OnGuiClosed()
    {
        claims.UiChanged -= onChanged;
        claims.UiResult -= onResult;
    }
    void compose()
    {
        // Focus is read from the old composer before it is disposed, so typing in the search box
        // continues across rebuilds. On the first compose SingleComposer is null, so focused is
        // false.
        var focused = SingleComposer?.GetTextInput("search")?.HasFocus == true;
        var dialog = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        dialog.BothSizing = ElementSizing.FitToChildren;
        var top = GuiStyle.TitleBarHeight + 5;
        var list = ElementBounds.Fixed(0, top + 35, width - scrollbarWidth - 3, listHeight);
        var inside = list.ForkContainingChild(3, 3, 3, 3);
        // This snapshot is captured by the click lambdas. Cell indexes therefore refer to this
        // copy even if Candidates changes before the next rebuild.
        var candidates = claims.Candidates.ToList();
        var entries = candidates.Select(candidate => new SavegameCellEntry
        {
            Title = candidate.Name,
            DetailText = "",
            TitleFont = CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold),
        }).ToList();
        // Each rebuild disposes the previous composer before creating a new one under the same
        // composer key.
        SingleComposer?.Dispose();
        SingleComposer = capi.Gui
            .CreateCompo("aegisclaims-invite", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle))
            .AddShadedDialogBG(dialog, false, 5, 0.75f)
            .AddDialogTitleBar(title, () => TryClose())
            .BeginChildElements(dialog)
            .AddTextInput(ElementBounds.Fixed(0, top, width, 25), onSearch, CairoFont.TextInput(), "search")
            .AddInset(list, 3, 0.85f)
            .AddVerticalScrollbar(value =>
            {
                // Scrolling moves the cell list up by the scrollbar value inside the clipped
                // inset, and its bounds are recalculated so the cells are drawn and hit-tested at
                // the new offset.
                var element = SingleComposer.GetCellList<SavegameCellEntry>("candidates");
                element.Bounds.fixedY = -value;
                element.Bounds.CalcWorldBounds();
            }, ElementStdBounds.VerticalScrollbar(list), "scrollbar")
            .BeginClip(inside)
            .AddCellList(inside.ForkContainingChild(0, 0, 0, -3).WithFixedPadding(5),
                (cell, bounds) => new GuiElementMainMenuCell(capi, cell, bounds)
                {
                    ShowModifyIcons = false,
                    OnMouseDownOnCellLeft = index => invite(candidates[index]),
                    OnMouseDownOnCellRight = index => invite(candidates[index]),
                }, entries, "candidates")
            .EndClip()
            .AddStaticText(entries.Count == 0 ? Lang.Get(settlements ? "aegisclaims:no-settlement-candidates" : "aegisclaims:no-candidates") : "",
                CairoFont.WhiteSmallText().WithColor(GuiStyle.DialogDefaultTextColor),
                ElementBounds.Fixed(8, top + 43, width - 40, 25), null)
            .AddDynamicText(status, CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(0, top + 45 + listHeight, width, 40), "status")
            .AddSmallButton(Lang.Get("aegisclaims:close"), () => TryClose(), ElementBounds.Fixed(width - 100, top + 90 + listHeight, 100, 25))
            .EndChildElements()
            .Compose();
        var element = SingleComposer.GetCellList<SavegameCellEntry>("candidates");
        element.Bounds.CalcWorldBounds();
        // Sets the visible height to the list height minus the 3-pixel inset on each side (220 - 6
        // = 214), measured against the cells' full height, which fixes the scroll range.
        SingleComposer.GetScrollbar("scrollbar").SetHeights((float)listHeight - 6, (float)element.Bounds.fixedHeight);
        var textBox = SingleComposer.GetTextInput("search");
        textBox.SetPlaceHolderText(Lang.Get(settlements ? "aegisclaims:search-towns" : "aegisclaims:search-players"));
        // The rebuilt input starts empty, so the current search text is put back. If this raises
        // onSearch, the unchanged-text check there stops a repeat request.
        textBox.SetValue(search, true);
        if (focused) SingleComposer.FocusElement(textBox.TabIndex);
    }
    void onSearch(string text)
    {
        // Skips unchanged text, so restoring the search during a rebuild does not trigger another
        // request and rebuild cycle.
        if (text == search) return;
        search = text;
        claims.RequestUi(view, groupId, "", text);
    }
    void onChanged() => compose();
    void invite(SettlementMember candidate)
    {
        // Clicks while an action is pending are dropped.
        if (claims.PendingAction != 0) return;
        claims.SendAction(settlements
            ? new ClaimsUiAction { Op = op, TownId = candidate.Uid }
            : new ClaimsUiAction { Op = op, GroupId = groupId, PlayerUid = candidate.Uid });
    }
    void onResult(ClaimsUiResult result)
    {
        if (result.Op != op) return;
        // A successful invite and a failure both write the status line, which survives rebuilds
        // because compose reads the field.
        status = result.Error.Length == 0 ? Lang.Get("aegisclaims:invite-sent") : Lang.Get("aegisclaims:error-" + result.Error);
        // Refreshes the list with the current search after every invite result, whether it
        // succeeded or failed.
        claims.RequestUi(view, groupId, "", search);
    }
}
