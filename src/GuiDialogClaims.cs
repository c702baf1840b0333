/*
 * Shows the player's claims state in one tabbed window and sends their chosen operations back
 * through ClaimsSystem. Opening the window subscribes to the system's UiChanged and UiResult
 * events and asks for the views it needs. Every change then rebuilds the whole window through
 * compose. Each rebuild first collects the action buttons into a shared list while the tab, list
 * and detail parts are laid out, then places them and sets which are enabled. A per-tab selection
 * string, "t:" plus a town id or "g:" plus a group id, decides which settlement detail is
 * requested. Scroll positions, search focus and the members page live in fields, so they survive
 * each rebuild.
 */
namespace AegisClaims;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

// the polity view: projects the server's overview snapshot into tabs, requests detail
// views on demand and sends back the named operation
public class GuiDialogClaims : GuiDialog
{
    /// <summary>
    /// Preferred size of the content area. compose shrinks it to fit the screen, never below 320,
    /// and a width under 860 switches the dialog into its one-column narrow mode.
    /// </summary>
    const double contentWidth = 860;
    const double contentHeight = 580;
    /// <summary>
    /// Width of the list column in wide mode; the detail column takes the rest after the gap, for
    /// example 860 - 250 - 15 = 595.
    /// </summary>
    const double listWidth = 250;
    const double columnGap = 15;
    /// <summary>
    /// Height of one row, tab strip or button; most vertical offsets are multiples of this plus
    /// rowGap, so a header or list button takes 25 + 8 = 33.
    /// </summary>
    const double rowHeight = 25;
    const double rowGap = 8;
    /// <summary>
    /// Relative widths given to the info list's label and value columns once it is composed;
    /// together they leave 0.02 of the width between them.
    /// </summary>
    const double labelColumn = 0.40;
    const double valueColumn = 0.58;
    const double sectionGap = 12;
    /// <summary>
    /// Room kept free to the right of every list so its vertical scrollbar sits beside it rather
    /// than over it; layouts subtract this plus 3.
    /// </summary>
    const double scrollbarWidth = 20;
    const double insetPadding = 8;
    const double buttonPadding = 12;
    const double minButtonWidth = 90;
    const double swatchSize = 14;
    const double staffWidth = 220;
    /// <summary>
    /// The tab constants double as each GuiTab's DataInt and as the index into claims.UiSelection,
    /// so each tab remembers its own selection.
    /// </summary>
    const int tabNation = 0;
    public const int TabTowns = 1;
    public const int TabGroups = 2;
    const int tabMyTowns = 3;

    /// <summary>
    /// Shared claims state. It holds the current tab, selections, search text and the latest views
    /// the server has sent.
    /// </summary>
    readonly ClaimsSystem claims;
    /// <summary>
    /// Buttons collected during one compose pass as (label, handler, enabled). The list index also
    /// names the element "button-N", which is how compose later finds each button to set its
    /// Enabled flag.
    /// </summary>
    readonly List<(string, ActionConsumable, bool)> buttons = new();
    /// <summary>
    /// True while compose is rebuilding. Scrollbar and search callbacks check it, so the events
    /// fired by the rebuild itself don't overwrite the saved scroll positions or search text.
    /// </summary>
    bool composing;
    /// <summary>
    /// Set when the last rebuild came from typing in the search box, so the rebuilt box gets
    /// keyboard focus back.
    /// </summary>
    bool searchFocused;
    /// <summary>
    /// Only matters in narrow mode, where it picks whether the list or the detail column is drawn.
    /// </summary>
    bool showDetail;
    float listScroll;
    /// <summary>
    /// One saved offset serves both the "detail" cell list and the "info" config list; only one of
    /// them exists in any given layout.
    /// </summary>
    float detailScroll;
    /// <summary>
    /// 0 is the general detail page; 1 is the members page drawn by composeMembers.
    /// </summary>
    int detailPage;
    /// <summary>
    /// Uid of the member highlighted on the members page; empty means none, which hides the
    /// per-member buttons.
    /// </summary>
    string selectedMember = "";
    /// <summary>
    /// Child dialogs kept so a new one closes the previous one of its kind, and so closing this
    /// dialog closes them too.
    /// </summary>
    GuiDialogClaimsForm form;
    GuiDialogClaimsDescription descriptionForm;
    GuiDialogClaimsInvite invite;
    /// <summary>
    /// Visible inner height per scroll key, recorded while composing and read by restoreScroll to
    /// size the scrollbar against the content height.
    /// </summary>
    readonly Dictionary<string, double> visibleHeights = new();

    /// <summary>
    /// No key combination is bound, so the dialog has to be opened by other code.
    /// </summary>
    public override string ToggleKeyCombinationCode { get { return null; } }
    /// <summary>
    /// The tab actually drawn. A stored tab that is now hidden falls back to My towns; for example
    /// UiTab 0 with nations turned off draws tab 3.
    /// </summary>
    int tab { get { return isShown(claims.UiTab) ? claims.UiTab : tabMyTowns; } }
    /// <summary>
    /// Reads and writes the selection of the tab actually drawn, so switching tabs leaves each
    /// tab's selection in place.
    /// </summary>
    string selection { get { return claims.UiSelection[tab]; } set { claims.UiSelection[tab] = value; } }

    public GuiDialogClaims(ICoreClientAPI capi, ClaimsSystem claims) : base(capi)
    {
        this.claims = claims;
    }

    /// <summary>
    /// Handlers are attached on every opening and removed in OnGuiClosed, so they don't pile up
    /// across reopenings.
    /// </summary>
    public override void OnGuiOpened()
    {
        claims.UiChanged += onUiChanged;
        claims.UiResult += onUiResult;
        // Requests go out before the first compose, which draws whatever claims already holds; a
        // null overview shows the loading text until UiChanged triggers a rebuild.
        requestViews();
        compose();
    }

    public override void OnGuiClosed()
    {
        claims.UiChanged -= onUiChanged;
        claims.UiResult -= onUiResult;
        form?.TryClose();
        descriptionForm?.TryClose();
        invite?.TryClose();
        claims.CloseUi();
    }

    /// <summary>
    /// Decides which tabs appear. Nation needs UseNations. Groups needs AllowGroups or at least one
    /// unprepared group in the overview, so groups that already exist stay reachable. With no
    /// overview loaded, the == true check treats the Groups case as false. Towns and My towns
    /// always show.
    /// </summary>
    bool isShown(int index) => index switch {
        tabNation => claims.UseNations,
        TabGroups => claims.AllowGroups ||
            (claims.Overview?.Groups.Any(row => !row.Prepared) == true),
        _ => true,
    };

    void requestViews()
    {
        // The overview is requested on every call; the town directory only on the Towns tab,
        // filtered by the current search text.
        claims.RequestUi(ClaimsUiView.Overview, 0, "", "");
        if (tab == TabTowns) claims.RequestUi(ClaimsUiView.Directory, 0, "", claims.UiSearch);
        requestSelection();
    }

    /// <summary>
    /// Asks for the settlement detail that matches the current selection and resets the detail
    /// scroll, since a new detail starts at the top.
    /// </summary>
    void requestSelection()
    {
        detailScroll = 0;
        // The Nation tab and an empty selection both request the viewer's own settlement view,
        // with no ids.
        if (tab == tabNation || selection.Length == 0)
        {
            claims.RequestUi(ClaimsUiView.Settlement, 0, "", "");
            return;
        }
        // A "t:" key carries a string town id. Any other key is read as "g:" followed by an
        // integer group id, for example "g:12" requests group 12.
        if (selection.StartsWith("t:")) claims.RequestUi(ClaimsUiView.Settlement, 0, selection[2..], "");
        else claims.RequestUi(ClaimsUiView.Settlement, int.Parse(selection[2..]), "", "");
    }

    /// <summary>
    /// UiChanged can still fire while the dialog is closed; a rebuild then would be wasted.
    /// </summary>
    void onUiChanged() { if (IsOpened()) compose(); }

    void onUiResult(ClaimsUiResult result)
    {
        // Results that carry an error change nothing in this dialog.
        if (result.Error.Length > 0) return;
        // A newly founded town is opened straight away: switch to My towns, select it and show the
        // detail column, which matters in narrow mode.
        if (result.Op == ClaimsUiOp.FoundTown)
        {
            claims.UiTab = tabMyTowns;
            selection = "t:" + result.TownId;
            showDetail = true;
            requestViews();
            return;
        }
        // A created group opens on Groups and a started settlement on My towns. Both are selected
        // by group id, because My towns lists prepared groups as "g:" rows.
        if (result.Op is ClaimsUiOp.CreateGroup or ClaimsUiOp.StartSettlement)
        {
            claims.UiTab = result.Op == ClaimsUiOp.CreateGroup ? TabGroups : tabMyTowns;
            selection = "g:" + result.GroupId;
            showDetail = true;
            requestViews();
            return;
        }
        // The removed or demoted member may no longer be the one highlighted, so the highlight is
        // cleared and the per-member buttons go with it.
        if (result.Op is ClaimsUiOp.Remove or ClaimsUiOp.Transfer)
        {
            selectedMember = "";
            return;
        }
        // dissolving or re-preparing a group removes the open settlement view
        if (result.Op is ClaimsUiOp.CancelGroup or ClaimsUiOp.Dissolve or
            ClaimsUiOp.PrepareGroup)
        {
            selection = "";
            showDetail = false;
            requestSelection();
        }
    }

    /// <summary>
    /// Rebuilds the whole dialog from the current state. The layout methods fill buttons and
    /// visibleHeights as they go, then the composer is swapped in and the steps that need live
    /// elements run: tab highlight, column widths, scroll restore, search text and focus, and
    /// button enabling.
    /// </summary>
    void compose()
    {
        composing = true;
        // Cleared first because every layout method appends to it, and addButtons relies on the
        // list holding only this pass's buttons.
        buttons.Clear();
        var dialogPadding = GuiStyle.ElementToDialogPadding;
        // Screen space in unscaled GUI units, with the screen and dialog padding taken off both
        // sides; the height also loses the title bar.
        var availableWidth = capi.Gui.WindowBounds.InnerWidth / RuntimeEnv.GUIScale -
            2 * (GuiStyle.DialogToScreenPadding + dialogPadding);
        var availableHeight = capi.Gui.WindowBounds.InnerHeight / RuntimeEnv.GUIScale -
            2 * (GuiStyle.DialogToScreenPadding + dialogPadding) -
            GuiStyle.TitleBarHeight;
        // Clamped to [320, preferred]; for example 700 units available gives a 700-wide, narrow
        // dialog, and 200 available still gives 320.
        var dialogWidth = Math.Max(320, Math.Min(contentWidth, availableWidth));
        var dialogHeight = Math.Max(320, Math.Min(contentHeight, availableHeight));
        var narrow = dialogWidth < contentWidth;
        // Vertical layout: the tab strip sits under the title bar, the list area starts one row
        // and a gap lower, and the close/staff row follows the list area.
        var tabBottom = GuiStyle.TitleBarHeight + 5;
        var listTop = tabBottom + rowHeight + sectionGap;
        var listHeight = dialogHeight - 74;
        var dialogActionsTop = listTop + listHeight + sectionGap;
        var content = ElementBounds.Fixed(0, 0, dialogWidth, dialogActionsTop + rowHeight)
            .WithFixedPadding(dialogPadding);

        var tabs = new[] {
            new GuiTab { Name = Lang.Get("aegisclaims:tab-nation"), DataInt = tabNation },
            new GuiTab { Name = Lang.Get("aegisclaims:tab-towns"), DataInt = TabTowns },
            new GuiTab { Name = Lang.Get("aegisclaims:tab-groups"), DataInt = TabGroups },
            new GuiTab { Name = Lang.Get("aegisclaims:tab-mytowns"), DataInt = tabMyTowns },
        }.Where(entry => isShown(entry.DataInt)).ToArray();
        var labelFont = CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold);
        var composer = capi.Gui
            .CreateCompo("aegisclaims", ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle))
            .AddShadedDialogBG(content, true)
            .AddDialogTitleBar(
                Lang.Get("aegisclaims:title"),
                () => TryClose())
            .BeginChildElements(content)
            .AddHorizontalTabs(tabs,
                ElementBounds.Fixed(0, tabBottom, dialogWidth, rowHeight),
                onTab, labelFont, labelFont.Clone(), "tabs");
        // The Nation tab uses the full width. Other tabs draw the list and the detail side by
        // side, or, when narrow, just one of them chosen by showDetail.
        if (tab == tabNation)
        {
            composeNation(composer, dialogWidth, listTop, listHeight);
        }
        else
        {
            if (!narrow || !showDetail) composeList(
                composer, 0, listTop, narrow ? dialogWidth : listWidth, listHeight);
            if (!narrow || showDetail) composeDetail(
                composer, narrow ? 0 : listWidth + columnGap,
                listTop, narrow ? dialogWidth : dialogWidth - listWidth - columnGap, listHeight, narrow);
        }
        // Staff who can paint get a drop-down of nation territories sorted by name, with an "off"
        // entry keyed "" at index 0. A StaffNationId not in the list makes IndexOf return -1,
        // which Math.Max turns into "off". Picking an entry sets StaffNationId and requests fresh
        // views.
        if (claims.CanPaint)
        {
            var territories = claims.Territories.Values.Where(entry => entry.Kind == ClaimKind.Nation)
                .OrderBy(entry => entry.Name).ToArray();
            var keys = new List<string> { "" };
            keys.AddRange(territories.Select(entry => entry.Id));
            var names = new List<string> { Lang.Get("aegisclaims:staff-off") };
            names.AddRange(territories.Select(entry => Lang.Get(
                "aegisclaims:staff-nation", entry.Name)));
            var keyList = keys.ToArray();
            composer.AddDropDown(keyList, names.ToArray(),
                Math.Max(0, Array.IndexOf(keyList, claims.StaffNationId)),
                (value, _) => { claims.StaffNationId = value; requestViews(); },
                ElementBounds.Fixed(0, dialogActionsTop, staffWidth, rowHeight));
        }
        composer.AddSmallButton(Lang.Get("aegisclaims:close"),
            () => TryClose(), ElementBounds.Fixed(dialogWidth - 100, dialogActionsTop, 100, rowHeight))
            .EndChildElements();
        // The previous composer is disposed before its replacement is assigned.
        SingleComposer?.Dispose();
        SingleComposer = composer.Compose();
        var tabButtons = SingleComposer.GetHorizontalTabs("tabs");
        // activeElement indexes the filtered tab array, hence the search by DataInt.
        tabButtons.activeElement = Array.FindIndex(tabs, entry => entry.DataInt == tab);

        // The info list only exists on layouts that show general data; its column widths are set
        // here and Refresh applies them.
        if (SingleComposer.GetElement("info") is GuiElementConfigList configList)
        {
            configList.leftWidthRel = labelColumn;
            configList.rightWidthRel = valueColumn;
            configList.Refresh();
        }
        // the rebuild resets every scrollbar to zero; swallow its echo so the saved
        // positions can come back
        restoreScroll("list", listScroll);
        // The same saved offset is offered to both detail keys; restoreScroll does nothing for a
        // key that has no scrollbar in this layout.
        restoreScroll("detail", detailScroll);
        restoreScroll("info", detailScroll);
        var search = SingleComposer.GetTextInput("search");
        if (search != null)
        {
            search.SetPlaceHolderText(Lang.Get("aegisclaims:search-towns"));
            // While composing is still true, onSearch ignores any change this causes.
            search.SetValue(claims.UiSearch, true);
            if (searchFocused) SingleComposer.FocusElement(search.TabIndex);
        }
        // Buttons are created enabled and switched afterwards by index. This works only because
        // every entry in buttons is placed by addButtons in the same pass.
        for (var index = 0; index < buttons.Count; index++) SingleComposer.GetButton(
            "button-" + index).Enabled = buttons[index].Item3;
        var listButton = SingleComposer.GetButton("list-button");
        // The bottom-of-list button (new group or start settlement) stays disabled while another
        // action is pending.
        if (listButton != null) listButton.Enabled = claims.PendingAction == 0;
        composing = false;
    }

    /// <summary>
    /// Switching tabs resets the detail page, member highlight, list scroll and search focus, but
    /// not the selection, which is kept per tab in UiSelection.
    /// </summary>
    void onTab(int index)
    {
        claims.UiTab = index;
        showDetail = false;
        detailPage = 0;
        selectedMember = "";
        listScroll = 0;
        searchFocused = false;
        requestViews();
        compose();
    }

    // the polity tab: what this is, the settlements that make it up, where this
    // settlement stands within that whole, and the moves the rules allow from here
    void composeNation(GuiComposer composer, double width, double top, double height)
    {
        var overview = claims.Overview;
        // Before the first overview arrives, an empty cell list keyed "info" shows the loading
        // text; it has no scrollbar, so restoring the scroll skips it.
        if (overview is null)
        {
            addCellList(composer, "info", new List<(SavegameCellEntry, Action)>(),
                Lang.Get("aegisclaims:loading"), 0, top, width, height, _ => { });
            return;
        }
        var y = top;
        var permissions = overview.NationPermissions;
        // While an action is pending, every action button here is disabled; navigation buttons
        // stay enabled.
        var free = claims.PendingAction == 0;
        var items = new List<ConfigItem>();
        if (overview.NationId.Length == 0)
        {
            y += addHeader(composer, Lang.Get("aegisclaims:no-nation"), null, 0, y, width);
            if (overview.SettlementId.Length > 0)
            {
                items.Add(infoTitle("section-settlement"));
                items.Add(infoRow("label-settlement", overview.SettlementName));
                if (overview.FoundingTier.Length > 0) items.Add(infoRow("label-founding",
                    Lang.Get("aegisclaims:founding-needs", overview.FoundingTier)));
                // Founding data shows only with the Found permission. With 1 backer and 3
                // settlements needed, the backers row is the founding-count text for 1 and 3
                // followed by " - " and the backer names.
                if ((permissions & NationPermissions.Found) != 0)
                {
                    if (overview.FoundingPopulationNeeded > 0) items.Add(infoRow("label-founding-population",
                        Lang.Get("aegisclaims:founding-count",
                            overview.FoundingPopulation, overview.FoundingPopulationNeeded)));
                    var backers = overview.Backers.Count == 0
                        ? Lang.Get("aegisclaims:no-backers")
                        : string.Join(", ", overview.Backers.Select(backer => backer.Name));
                    if (overview.FoundingSettlementsNeeded > 0) backers =
                        Lang.Get("aegisclaims:founding-count",
                            overview.Backers.Count, overview.FoundingSettlementsNeeded) + " - " + backers;
                    items.Add(infoRow("label-backers", backers));
                    addBlockers(items, ("found-nation", overview.FoundingBlocker));
                    // Founding a nation needs no pending action and an empty founding blocker; the
                    // invite button needs only the former.
                    buttons.Add((Lang.Get("aegisclaims:found-nation"), () => openNationForm(overview, true),
                        free && overview.FoundingBlocker.Length == 0));
                    buttons.Add((Lang.Get("aegisclaims:invite-settlement"),
                        () => openSettlementInvite(overview.SettlementName), free));
                }
                // One join button per nation invite and one back button per founding request; each
                // opens a confirmation before sending.
                foreach (var invite in overview.Invites) buttons.Add(
                    (Lang.Get("aegisclaims:join-nation", invite.Name),
                        () => confirmAction(Lang.Get(
                            "aegisclaims:confirm-join-nation", overview.SettlementName, invite.Name),
                            new ClaimsUiAction { Op = ClaimsUiOp.AcceptNation, NationId = invite.Id }), free));
                foreach (var founder in overview.BackingInvites) buttons.Add(
                    (Lang.Get("aegisclaims:back-nation", founder.Name),
                        () => confirmAction(Lang.Get(
                            "aegisclaims:confirm-back-nation", overview.SettlementName, founder.Name),
                            new ClaimsUiAction { Op = ClaimsUiOp.BackNation, TownId = founder.Id }), free));
            }
        }
        else
        {
            // Staff viewing someone else's nation get a staff header variant. The nation's colour
            // is drawn as a swatch beside the name.
            y += addHeader(composer, overview.Staff ?
                Lang.Get("aegisclaims:staff-header", overview.NationName) : overview.NationName,
                overview.NationColor, 0, y, width);
            items.Add(infoTitle("section-nation"));
            // The description row is null when there is no description and is filtered out, so the
            // section never shows an empty description.
            items.AddRange(new[] {
                overview.Description.Length > 0 ? infoRow("label-description", overview.Description) : null,
                infoRow("label-population", overview.NationPopulation.ToString()),
                infoRow("label-towns", overview.TownCount.ToString()),
                infoRow("label-chunks", overview.NationChunks.ToString()),
            }.Where(item => item != null));
            // Claimed chunks against the allowance, and why claiming or unclaiming is unavailable,
            // appear only for nation managers.
            if ((permissions & NationPermissions.Manage) != 0)
            {
                items.Add(infoRow("label-claims", Lang.Get(
                    "aegisclaims:claims-value", overview.NationChunks, overview.NationAllowance)));
                addBlockers(items,
                    ("claim-chunk", overview.NationClaimBlocker),
                    ("unclaim-chunk", overview.NationUnclaimBlocker));
            }
            items.Add(infoTitle("section-capital"));
            if (overview.Capital is null)
            {
                items.Add(infoRow("label-name", Lang.Get("aegisclaims:no-capital")));
            }
            else
            {
                items.Add(infoRow("label-name", overview.CapitalName));
                items.Add(infoRow("label-population", overview.CapitalPopulation.ToString()));
                // a grown nation shows no reserved chunks or spawn for its capital
                if (!overview.GrownNation)
                {
                    items.Add(infoRow("label-reserved", overview.CapitalChunks.ToString()));
                    items.Add(infoRow("label-spawn", overview.CapitalSpawn is null
                        ? "" : getSpawnPoint(overview.CapitalSpawn)));
                }
                addMapButton(Lang.Get("aegisclaims:show-capital"), overview.Capital);
            }
            // Jumps to the Towns tab through onTab, so it resets that tab's state and requests the
            // directory; it stays enabled while an action is pending.
            buttons.Add((Lang.Get("aegisclaims:browse-towns"), () => { onTab(TabTowns); return true; }, true));
            if ((permissions & NationPermissions.Manage) != 0)
            {
                buttons.Add((Lang.Get("aegisclaims:invite-settlement"),
                    () => openSettlementInvite(overview.NationName), free));
                buttons.Add((Lang.Get("aegisclaims:rename"),
                    () => openNationForm(overview, false), free));
                // Nation claim and unclaim act on the chunk the viewer stands in (overview.Here),
                // which the confirmation names.
                buttons.Add((Lang.Get("aegisclaims:claim-chunk"), () =>
                    confirmAction(Lang.Get("aegisclaims:confirm-claim-nation",
                        getHereText(overview.Here), overview.NationName),
                        new ClaimsUiAction { Op = ClaimsUiOp.ClaimNation, NationId = overview.NationId }),
                    free && overview.NationClaimBlocker.Length == 0));
                buttons.Add((Lang.Get("aegisclaims:unclaim-chunk"), () =>
                    confirmAction(Lang.Get("aegisclaims:confirm-unclaim-nation",
                        getHereText(overview.Here), overview.NationName),
                        new ClaimsUiAction { Op = ClaimsUiOp.UnclaimNation, NationId = overview.NationId }),
                    free && overview.NationUnclaimBlocker.Length == 0));
            }
            if ((permissions & NationPermissions.Describe) != 0) buttons.Add((
                Lang.Get("aegisclaims:edit-description"),
                () => openDescription(Lang.Get("aegisclaims:description-nation-title"),
                    overview.Description, ClaimsUiOp.SetNationDescription,
                    text => claims.SendAction(new ClaimsUiAction
                    {
                        Op = ClaimsUiOp.SetNationDescription,
                        NationId = overview.NationId,
                        Name = text,
                    })), free));
            if ((permissions & NationPermissions.Disband) != 0) buttons.Add((
                Lang.Get("aegisclaims:disband-nation"),
                () => confirmAction(Lang.Get(
                    "aegisclaims:confirm-disband-nation", overview.NationName),
                    new ClaimsUiAction { Op = ClaimsUiOp.DisbandNation, NationId = overview.NationId }),
                free));
        }
        // Shown in both branches: the viewer's next spawn, where they stand, and their access
        // there.
        items.Add(infoTitle("section-you"));
        // A "denied" access with no name to show is displayed as "protected". The access value
        // becomes the suffix of the "aegisclaims:access-" language key, so each value needs a
        // matching key.
        var access = overview.Access == "denied" && overview.AccessName.Length == 0
            ? "protected" : overview.Access;
        if (overview.Spawn is not null) items.Add(
            infoRow("label-next-spawn", getSpawnName(overview.Spawn)));
        items.Add(infoRow("label-location", getHereText(overview.Here)));
        items.Add(infoRow("label-access", Lang.Get(
            "aegisclaims:access-" + access, overview.AccessName)));
        // The info list gets whatever height the wrapped button rows leave, so every button must
        // be added before this measurement.
        var buttonsHeight = getButtonsHeight(width);
        addInfoList(composer, items, 0, y, width, top + height - y - buttonsHeight);
        addButtons(composer, 0, top + height - buttonsHeight, width);
    }

    /// <summary>
    /// Draws a section header, optionally with a colour swatch, and returns the height it used
    /// (rowHeight + rowGap = 33).
    /// </summary>
    double addHeader(GuiComposer composer, string title, int? color, double x, double y, double width)
    {
        var titleX = x;
        // color is a 24-bit RGB integer split into bytes; for example 0x3366CC fills with 0.2,
        // 0.4, 0.8 and gets a 60% black outline.
        if (color is int value)
        {
            // A 14-unit swatch at y + 5.5 is centred in the 25-unit row: (25 - 14) / 2 = 5.5.
            composer.AddDynamicCustomDraw(ElementBounds.Fixed(x, y + 5.5, swatchSize, swatchSize),
                (ctx, _, bounds) => {
                    ctx.SetSourceRGB(((value >> 16) & 0xFF) / 255.0,
                        ((value >> 8) & 0xFF) / 255.0, (value & 0xFF) / 255.0);
                    ctx.Rectangle(0, 0, bounds.InnerWidth, bounds.InnerHeight);
                    ctx.FillPreserve();
                    ctx.SetSourceRGBA(0, 0, 0, 0.6);
                    ctx.LineWidth = 1;
                    ctx.Stroke();
                });
            // The title then starts 14 + 8 = 22 units to the right and loses that much width.
            titleX += swatchSize + 8;
        }
        composer.AddStaticText(title, CairoFont.WhiteSmallishText().WithWeight(Cairo.FontWeight.Bold),
            ElementBounds.Fixed(titleX, y, width - (titleX - x), rowHeight));
        return rowHeight + rowGap;
    }

    static ConfigItem infoTitle(string key) => new() {
        Type = EnumItemType.Title,
        Key = Lang.Get("aegisclaims:" + key),
        Value = "",
    };

    static ConfigItem infoRow(string labelKey, string value) => new() {
        Key = Lang.Get("aegisclaims:" + labelKey),
        Value = value,
    };

    /// <summary>
    /// Adds an "unavailable" section only when at least one reason is non-empty, with one row per
    /// non-empty reason whose text comes from the "aegisclaims:reason-" key. For example
    /// ("claim-chunk", "") and ("unclaim-chunk", "x") give the title plus one row.
    /// </summary>
    static void addBlockers(List<ConfigItem> items, params (string label, string reason)[] blockers)
    {
        var present = blockers.Where(entry => entry.reason.Length > 0).ToList();
        if (present.Count == 0) return;
        items.Add(infoTitle("section-unavailable"));
        foreach (var (label, reason) in present)
            items.Add(infoRow(label, Lang.Get("aegisclaims:reason-" + reason)));
    }

    /// <summary>
    /// Places a scrollable config list inside an inset. The list bounds are narrowed by the
    /// scrollbar space and by 8 units of padding on each side, and the visible height recorded is
    /// height - 16.
    /// </summary>
    void addInfoList(GuiComposer composer, List<ConfigItem> items,
        double x, double y, double width, double height)
    {
        var bounds = ElementBounds.Fixed(x, y, width - scrollbarWidth - 3 - 2 * insetPadding,
            height - 2 * insetPadding);
        var content = bounds.ForkBoundingParent(insetPadding, insetPadding, insetPadding, insetPadding);
        visibleHeights["info"] = bounds.fixedHeight;
        composer.AddInset(content, 3, 0.85f)
            .AddVerticalScrollbar(value => {
                var element = SingleComposer.GetConfigList("info");
                element.innerBounds.fixedY = insetPadding - value;
                element.innerBounds.CalcWorldBounds();
                if (!composing) detailScroll = value;
            }, ElementStdBounds.VerticalScrollbar(content), "info-scroll")
            .BeginClip(bounds.FlatCopy().WithParent(content))
            .AddConfigList(items, (_, _) => { }, CairoFont.WhiteSmallText().WithFontSize(18), bounds, "info")
            .EndClip();
    }

    /// <summary>
    /// Fills the list column for the current tab. Towns shows a search box above the directory
    /// results. Groups lists unprepared groups, plus a new-group button when groups are allowed. My
    /// towns lists the viewer's towns followed by prepared groups, plus a start-settlement button
    /// when the overview has loaded and there is nothing to list.
    /// </summary>
    void composeList(GuiComposer composer, double x, double top, double width, double height)
    {
        var rows = new List<(SavegameCellEntry, Action)>();
        var empty = "";
        var rowY = top;
        if (tab == TabTowns)
        {
            composer.AddTextInput(
                ElementBounds.Fixed(x, top, width, rowHeight), value => onSearch(value), CairoFont.TextInput(), "search");
            rowY += rowHeight + rowGap;
            empty = Lang.Get("aegisclaims:no-matches");
            foreach (var row in claims.Directory)
                rows.Add(getRow("t:" + row.TownId, row.Name, getTownRowInfo(row), getTownMark(row)));
        }
        else if (tab == TabGroups)
        {
            empty = Lang.Get("aegisclaims:no-groups");
            foreach (var row in claims.Overview?.Groups.Where(row => !row.Prepared) ?? Enumerable.Empty<SettlementRow>())
                rows.Add(getRow("g:" + row.GroupId, row.Name, getGroupRowInfo(row), null));
            // The button sits at the bottom of the area, so the list loses its 33 units.
            if (claims.AllowGroups)
                height -= addListButton(composer, Lang.Get("aegisclaims:new-group"),
                    openNewGroup, x, top + height, width);
        }
        else
        {
            var overview = claims.Overview;
            empty = Lang.Get("aegisclaims:no-towns");
            foreach (var row in overview?.Towns ?? new List<SettlementRow>())
                rows.Add(getRow("t:" + row.TownId, row.Name, getTownRowInfo(row), getTownMark(row)));
            foreach (var row in overview?.Groups.Where(row => row.Prepared) ?? Enumerable.Empty<SettlementRow>())
                rows.Add(getRow("g:" + row.GroupId, row.Name, getGroupRowInfo(row), null));
            // With no overview yet the list stays empty but gets no button, since the viewer might
            // still have towns.
            if (overview is not null && rows.Count == 0) height -=
                addListButton(composer, Lang.Get("aegisclaims:start-settlement"),
                    openStartSettlement, x, top + height, width);
        }
        // The list starts below the search row when there is one and ends at the possibly
        // shortened bottom.
        addCellList(composer, "list", rows, empty, x, rowY, width, top + height - rowY, value => listScroll = value);
    }

    /// <summary>
    /// Places the bottom-of-list button right-aligned with the list, not under its scrollbar, and
    /// returns the height it takes. Its "list-button" key is what compose enables or disables.
    /// </summary>
    double addListButton(GuiComposer composer, string label, ActionConsumable onClick,
        double x, double bottom, double width)
    {
        composer.AddSmallButton(label, onClick,
            ElementBounds.Fixed(x, bottom - rowHeight, width - scrollbarWidth - 3, rowHeight),
            EnumButtonStyle.Normal, "list-button");
        return rowHeight + rowGap;
    }

    (SavegameCellEntry, Action) getRow(string key, string name, string info, string mark) => (
        new SavegameCellEntry {
            Title = name,
            DetailText = info,
            RightTopText = mark,
            Selected = key == selection,
            TitleFont = CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold),
        },
        () => select(key));

    /// <summary>
    /// Selecting a row shows the detail column, leaves the members page and asks for the new
    /// detail. The rebuild right after shows the unavailable placeholder until the server's reply
    /// matches the new selection.
    /// </summary>
    void select(string key)
    {
        selection = key;
        showDetail = true;
        searchFocused = false;
        detailPage = 0;
        selectedMember = "";
        requestSelection();
        compose();
    }

    /// <summary>
    /// The land figure shown is Acreage plus one.
    /// </summary>
    static string getTownRowInfo(SettlementRow row) => Lang.Get("aegisclaims:town-row",
        row.Leader, row.Population, row.Acreage + 1, row.Tier);

    /// <summary>
    /// Only towns the viewer has joined get a corner mark; leaders get a different text from
    /// members.
    /// </summary>
    static string getTownMark(SettlementRow row) => row.Joined
        ? Lang.Get(row.Role == SettlementRole.Leader ? "aegisclaims:mark-led" : "aegisclaims:mark-joined")
        : null;

    static string getGroupRowInfo(SettlementRow row) => row.Prepared
        ? Lang.Get("aegisclaims:group-row-settlement", row.Population)
        : Lang.Get("aegisclaims:group-row-plain");

    /// <summary>
    /// Draws the detail column. It shows claims.Settlement only when that detail matches the
    /// current selection; otherwise it shows a prompt when nothing is selected, or an unavailable
    /// note.
    /// </summary>
    void composeDetail(GuiComposer composer, double x, double top,
        double width, double height, bool narrow)
    {
        var detail = claims.Settlement;
        var selected = detail is not null && isSelected(detail);
        // Narrow mode needs a way back to the list. The members page adds its own back button,
        // which returns to page 0 instead.
        if (narrow && detailPage == 0) buttons.Add((Lang.Get("aegisclaims:back"),
            () => { showDetail = false; compose(); return true; }, true));
        if (!selected)
        {
            var buttonsHeight = getButtonsHeight(width);
            addCellList(composer, "detail", new List<(SavegameCellEntry, Action)>(),
                Lang.Get(selection.Length == 0
                    ? "aegisclaims:select-entry" : "aegisclaims:unavailable"),
                x, top, width, height - buttonsHeight, _ => { });
            addButtons(composer, x, top + height - buttonsHeight, width);
            return;
        }
        // A detail with a town id is a town; otherwise it is a group. Only towns get a colour
        // swatch.
        var town = detail.TownId.Length > 0;
        var contentTop = top + addHeader(composer, detail.Name,
            town ? detail.Color : null, x, top, width);
        if (detailPage == 1)
        {
            composeMembers(composer, detail, town, x, contentTop, width, top + height - contentTop);
        }
        else
        {
            // The buttons are collected before the height is measured, because the info list is
            // sized from what is left.
            addDetailButtons(detail);
            var buttonsHeight = getButtonsHeight(width);
            addInfoList(
                composer, getDetailItems(detail, town), x, contentTop, width,
                top + height - contentTop - buttonsHeight);
            addButtons(composer, x, top + height - buttonsHeight, width);
        }
    }

    // roster management lives on its own page: put it under the general data and
    // the members list eats every setting the detail page holds
    void composeMembers(GuiComposer composer, SettlementDetail detail, bool town,
        double x, double y, double width, double height)
    {
        var permissions = detail.Permissions;
        var manage = (permissions & SettlementPermissions.Manage) != 0;
        var lead = (permissions & SettlementPermissions.Lead) != 0;
        var free = claims.PendingAction == 0;
        buttons.Add((Lang.Get("aegisclaims:back"),
            () => { detailPage = 0; selectedMember = ""; compose(); return true; }, true));
        if (manage) buttons.Add((Lang.Get("aegisclaims:invite"),
            () => openInvite(detail), free));
        // The highlighted uid is looked up again on each rebuild; a member who has left matches
        // nothing, so no per-member buttons appear.
        var member = detail.Members.FirstOrDefault(entry => entry.Uid == selectedMember);
        if (member is not null)
        {
            // Leaders promote members and demote officers. Removing a member needs Manage;
            // removing an officer needs Lead.
            if (lead && member.Role == SettlementRole.Member) buttons.Add(
                (Lang.Get("aegisclaims:make-officer"), () => send(ClaimsUiOp.GrantOfficer,
                    detail, member.Uid), free));
            if (lead && member.Role == SettlementRole.Officer) buttons.Add(
                (Lang.Get("aegisclaims:revoke-officer"), () => send(ClaimsUiOp.RevokeOfficer,
                    detail, member.Uid), free));
            if ((member.Role == SettlementRole.Member && manage) ||
                (member.Role == SettlementRole.Officer && lead)) buttons.Add(
                (Lang.Get("aegisclaims:remove"),
                () => confirm(Lang.Get("aegisclaims:confirm-remove", member.Name, detail.Name),
                    ClaimsUiOp.Remove, detail, member.Uid), free));
            // Leadership can go to any eligible member who is not already leader. The confirmation
            // includes the member role name from getRoleName.
            if (lead && member.Role != SettlementRole.Leader && member.Eligible) buttons.Add(
                (Lang.Get("aegisclaims:make-leader"), () => confirm(Lang.Get(
                    "aegisclaims:confirm-transfer", member.Name, detail.Name, getRoleName(SettlementRole.Member, town)),
                    ClaimsUiOp.Transfer, detail, member.Uid), free));
        }
        var items = new List<(SavegameCellEntry, Action)>();
        foreach (var entry in detail.Members)
        {
            var info = getRoleName(entry.Role, town);
            if (entry.Online) info += ", " + Lang.Get("aegisclaims:online");
            if (!entry.Eligible) info += ", " + Lang.Get("aegisclaims:not-eligible");
            var cell = new SavegameCellEntry {
                Title = entry.Name, DetailText = info,
                Selected = entry.Uid == selectedMember,
                TitleFont = CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold),
            };
            // Clicking a row only highlights it and rebuilds; nothing is sent.
            items.Add((cell, () => { selectedMember = entry.Uid; compose(); }));
        }
        var buttonsHeight = getButtonsHeight(width);
        // The list ends one padding above the button rows.
        addCellList(composer, "detail", items, "", x, y, width,
            height - buttonsHeight - insetPadding, value => detailScroll = value);
        addButtons(composer, x, y + height - buttonsHeight, width);
    }

    /// <summary>
    /// A detail matches by "g:" plus its group id, or, for towns, also by "t:" plus its town id.
    /// The "g:" selection made after StartSettlement can therefore still match once the detail
    /// carries a town id.
    /// </summary>
    bool isSelected(SettlementDetail detail) => selection == "g:" + detail.GroupId ||
        (detail.TownId.Length > 0 && selection == "t:" + detail.TownId);

    /// <summary>
    /// Builds the rows of the general detail page. Towns get rank, population, land and protection
    /// sections. Groups get type, nation and founding progress. Location and blocker rows depend on
    /// Manage and Found permissions.
    /// </summary>
    List<ConfigItem> getDetailItems(SettlementDetail detail, bool town)
    {
        var permissions = detail.Permissions;
        var items = new List<ConfigItem> { infoTitle(town ? "section-settlement" : "section-group") };
        if (!town) items.Add(infoRow("label-type", Lang.Get(detail.Prepared
            ? "aegisclaims:group-settlement" : "aegisclaims:group-plain")));
        if (!town && detail.NationName.Length > 0)
            items.Add(infoRow("label-nation", detail.NationName));
        items.Add(infoRow("label-founder", detail.Founder.Length > 0
            ? detail.Founder : Lang.Get("aegisclaims:founder-unknown")));
        items.Add(infoRow("label-leader", detail.Leader));
        if (detail.Description.Length > 0) items.Add(infoRow("label-description", detail.Description));
        if (town)
        {
            items.Add(infoRow("label-rank", detail.Tier));
            items.Add(infoRow("label-population", detail.Population.ToString()));
            if (detail.NextTier.Length > 0) items.Add(infoRow("label-next-rank",
                Lang.Get("aegisclaims:next-rank-value", detail.NextTier, detail.NextTierMembers)));
        }
        items.Add(infoRow("label-role", getRoleName(detail.ViewerRole, town)));
        if (town)
        {
            // the split between bastion and acreage only means anything where bastions are on
            var bastionCount = detail.Bastion is not null ? 1 : 0;
            items.Add(infoTitle("section-land"));
            if (claims.Rules.UseBastions) items.Add(infoRow("label-land",
                Lang.Get("aegisclaims:land-value", bastionCount,
                    Math.Max(0, detail.Used - bastionCount))));
            items.Add(infoRow("label-claims", Lang.Get(
                "aegisclaims:claims-value", detail.Used, detail.Allowance)));
            if (detail.Spawn is not null) items.Add(
                infoRow("label-town-spawn", getSpawnPoint(detail.Spawn)));
        }
        else
        {
            // MinMembers 5 with Population 3 leaves 2, which picks the "needed" text; 0 or less
            // picks the plain count.
            var remaining = detail.MinMembers - detail.Population;
            items.Add(infoTitle("section-founding"));
            items.Add(infoRow("label-eligible", remaining > 0
                ? Lang.Get("aegisclaims:eligible-needed", detail.Population, detail.MinMembers, remaining)
                : Lang.Get("aegisclaims:eligible-value", detail.Population, detail.MinMembers)));
            items.Add(infoRow("label-founds-as", detail.Tier));
            // A positive per-member rate uses the per-member allowance text; otherwise the
            // allowance is shown with the playtime text.
            items.Add(infoRow("label-allowance", detail.ClaimsPerMember > 0
                ? Lang.Get("aegisclaims:allowance-value", detail.Allowance, detail.ClaimsPerMember)
                : Lang.Get("aegisclaims:allowance-playtime", detail.Allowance)));
        }
        if ((permissions & (SettlementPermissions.Manage | SettlementPermissions.Found)) != 0)
            items.Add(infoRow("label-location", getHereText(detail.Here)));
        var blockers = new List<(string, string)>();
        // Claim, unclaim and spawn blockers apply only to towns the viewer manages; the found
        // blocker only with Found. addBlockers drops the empty ones.
        if (town && (permissions & SettlementPermissions.Manage) != 0) blockers.AddRange(new[] {
            ("claim-chunk", detail.ClaimBlocker), ("unclaim-chunk", detail.UnclaimBlocker),
            ("set-spawn", detail.SpawnBlocker) });
        if ((permissions & SettlementPermissions.Found) != 0) blockers.Add(
            ("found-town", detail.FoundBlocker));
        addBlockers(items, blockers.ToArray());
        if (town)
        {
            items.Add(infoTitle("section-protection"));
            // the bastion rule is only stated where bastions are on
            if (claims.Rules.UseBastions) items.Add(
                infoRow("label-bastion", Lang.Get("aegisclaims:bastion-rule")));
            // The language key is built from the lower-cased enum name, so each OutsiderBuilding
            // value needs an "aegisclaims:acreage-build-" key.
            var outsider = Lang.Get(
                "aegisclaims:acreage-build-" + detail.OutsiderBuilding.ToString().ToLowerInvariant());
            // With bastions off the row is labelled as land in general rather than acreage.
            items.Add(infoRow(claims.Rules.UseBastions ? "label-acreage" : "label-land",
                Lang.Get("aegisclaims:acreage-rule",
                outsider, Lang.Get(detail.ProtectTownUse
                    ? "aegisclaims:acreage-use-protected" : "aegisclaims:acreage-use-open"))));
        }
        return items;
    }

    /// <summary>
    /// Collects the general detail page's buttons. Each one depends on the town/group kind and the
    /// permission flags of detail.Permissions, and action buttons are disabled while an action is
    /// pending or while their blocker is set.
    /// </summary>
    void addDetailButtons(SettlementDetail detail)
    {
        var town = detail.TownId.Length > 0;
        var permissions = detail.Permissions;
        var free = claims.PendingAction == 0;
        // The map button for the bastion comes first whenever a bastion exists.
        if (detail.Bastion is not null) addMapButton(Lang.Get("aegisclaims:show-map"), detail.Bastion);
        if ((permissions & SettlementPermissions.Chat) != 0) buttons.Add(
            (Lang.Get(town ? "aegisclaims:open-town-chat" : "aegisclaims:open-group-chat"),
            () => send(ClaimsUiOp.OpenChat, detail), free));
        // the roster lives on its own page so the members list can fill the panel
        // instead of being squeezed under every other setting the detail page holds
        buttons.Add((Lang.Get("aegisclaims:members-button", detail.Members.Count),
            () => { detailPage = 1; detailScroll = 0; compose(); return true; }, true));
        // Preparing a group sends directly; the result handler then clears the selection because
        // the group's open view is removed.
        if ((permissions & SettlementPermissions.Prepare) != 0) buttons.Add(
            (Lang.Get("aegisclaims:prepare"),
            () => send(ClaimsUiOp.PrepareGroup, detail), free));
        if ((permissions & SettlementPermissions.Found) != 0) buttons.Add(
            (Lang.Get("aegisclaims:found-town"),
            () => openFound(detail), free && detail.FoundBlocker.Length == 0));
        if (town && (permissions & SettlementPermissions.Manage) != 0)
        {
            buttons.Add((Lang.Get("aegisclaims:rename"), () => openRename(detail), free));
            // The confirmation states the allowance left after this claim; for example Allowance
            // 10 and Used 4 give 5, never below 0.
            buttons.Add((Lang.Get("aegisclaims:claim-chunk"), () => confirm(Lang.Get(
                "aegisclaims:confirm-claim", getHereText(detail.Here),
                Math.Max(0, detail.Allowance - detail.Used - 1)), ClaimsUiOp.Claim, detail), free
                && detail.ClaimBlocker.Length == 0));
            buttons.Add((Lang.Get("aegisclaims:unclaim-chunk"), () => confirm(Lang.Get(
                "aegisclaims:confirm-unclaim", getHereText(detail.Here)),
                ClaimsUiOp.Unclaim, detail), free && detail.UnclaimBlocker.Length == 0));
            buttons.Add((Lang.Get("aegisclaims:set-spawn"),
                () => send(ClaimsUiOp.SetSpawn, detail), free && detail.SpawnBlocker.Length == 0));
            // only a custom spawn can be reset
            buttons.Add((Lang.Get("aegisclaims:reset-spawn"),
                () => send(ClaimsUiOp.ResetSpawn, detail), free && detail.Spawn?.Custom == true));
        }
        if (town && (permissions & SettlementPermissions.Lead) != 0)
        {
            buttons.Add((Lang.Get("aegisclaims:edit-description"), () => openDescription(
                Lang.Get("aegisclaims:description-title"), detail.Description,
                ClaimsUiOp.SetDescription,
                text => claims.SendAction(new ClaimsUiAction {
                    Op = ClaimsUiOp.SetDescription,
                    TownId = detail.TownId,
                    Name = text,
                })), free));
            // where bastions are on, the confirmation names the chunks that would be released
            var refund = Math.Max(0, detail.Used - 1);
            var dissolve = claims.Rules.UseBastions
                ? Lang.Get("aegisclaims:confirm-dissolve", detail.Name, refund)
                : Lang.Get("aegisclaims:confirm-dissolve-plain", detail.Name);
            buttons.Add((Lang.Get("aegisclaims:dissolve"), () => confirm(dissolve,
                ClaimsUiOp.Dissolve, detail), free));
        }
        // Cancel and leave both go through a confirmation; the leave text depends on town or
        // group.
        if ((permissions & SettlementPermissions.Cancel) != 0) buttons.Add(
            (Lang.Get("aegisclaims:cancel-group"), () => confirm(Lang.Get(
                "aegisclaims:confirm-cancel", detail.Name), ClaimsUiOp.CancelGroup, detail), free));
        if ((permissions & SettlementPermissions.Leave) != 0) buttons.Add(
            (Lang.Get("aegisclaims:leave"), () => confirm(Lang.Get(
                town ? "aegisclaims:confirm-leave-town" : "aegisclaims:confirm-leave-group",
                detail.Name), ClaimsUiOp.Leave, detail), free));
    }

    // a map cannot show another dimension, so naming where the point actually lives
    // beats offering a control that silently does nothing on this one
    void addMapButton(string label, ClaimsMapPoint point)
    {
        // Compared with the player's current dimension. A point elsewhere turns into a disabled
        // button labelled with its dimension.
        var here = point.Dimension == capi.World.Player.Entity.Pos.Dimension;
        buttons.Add((here ? label : Lang.Get(
            "aegisclaims:other-dimension", getDimension(point.Dimension)),
            () => claims.ShowOnMap(point), here));
    }

    /// <summary>
    /// Flows the collected buttons left to right, wrapping when the next one would overflow. Each
    /// width is the unscaled label width + 24, at least 90 and at most the full width. For width
    /// 300 and widths 120, 120, 90 the positions are (0,8), (128,8) and (0,41).
    /// </summary>
    List<(double x, double y, double width)> getButtonLayout(double width)
    {
        var result = new List<(double x, double y, double width)>();
        var font = CairoFont.SmallButtonText();
        double x = 0, y = insetPadding;
        foreach (var (label, _, _) in buttons)
        {
            var buttonWidth = Math.Min(width, Math.Max(minButtonWidth,
                font.GetTextExtents(label).Width / RuntimeEnv.GUIScale + 24));
            // The x > 0 check keeps a button wider than the row from wrapping forever; it takes a
            // row of its own, capped at the full width.
            if (x > 0 && x + buttonWidth > width) { x = 0; y += rowHeight + rowGap; }
            result.Add((x, y, buttonWidth));
            x += buttonWidth + rowGap;
        }
        return result;
    }

    /// <summary>
    /// Height of all button rows: the last row's y plus one row, for example 41 + 25 = 66; 0 when
    /// there are no buttons.
    /// </summary>
    double getButtonsHeight(double width)
    {
        if (buttons.Count == 0) return 0;
        var layout = getButtonLayout(width);
        var last = layout[^1];
        return last.y + rowHeight;
    }

    /// <summary>
    /// Uses the same layout as getButtonsHeight, so the buttons fill exactly the space reserved
    /// above them. Each is keyed "button-" plus its index for compose to enable.
    /// </summary>
    void addButtons(GuiComposer composer, double x, double y, double width)
    {
        // a long title must wrap rather than run off the dialog edge
        var layout = getButtonLayout(width);
        for (var index = 0; index < buttons.Count; index++)
        {
            var (label, handler, _) = buttons[index];
            composer.AddSmallButton(label, handler,
                ElementBounds.Fixed(x + layout[index].x, y + layout[index].y,
                    layout[index].width, rowHeight),
                EnumButtonStyle.Normal, "button-" + index);
        }
    }

    /// <summary>
    /// Places a selectable cell list in an inset. With no rows it shows the empty text and adds no
    /// scrollbar. Otherwise the scrollbar shifts the list's bounds up by the offset, and onScroll
    /// saves the offset except during a rebuild.
    /// </summary>
    void addCellList(GuiComposer composer, string key,
        List<(SavegameCellEntry, Action)> rows, string empty,
        double x, double y, double width, double height, Action<float> onScroll)
    {
        var bounds = ElementBounds.Fixed(x, y, width - scrollbarWidth - 3, height);
        composer.AddInset(bounds, 3, 0.85f);
        if (rows.Count == 0)
        {
            composer.AddStaticText(empty,
                CairoFont.WhiteSmallText().WithColor(GuiStyle.DialogDefaultTextColor),
                ElementBounds.Fixed(x + insetPadding, y + insetPadding,
                    bounds.fixedWidth - 2 * insetPadding, height - 2 * insetPadding));
            return;
        }
        var content = bounds.ForkContainingChild(3, 3, 3, 3);
        // The visible height is the inset minus its 3-unit padding top and bottom.
        visibleHeights[key] = height - 6;
        composer.AddVerticalScrollbar(value => {
                var element = SingleComposer.GetCellList<SavegameCellEntry>(key);
                element.Bounds.fixedY = -value;
                element.Bounds.CalcWorldBounds();
                if (!composing) onScroll(value);
            }, ElementStdBounds.VerticalScrollbar(bounds), key + "-scroll")
            .BeginClip(content)
            .AddCellList(content.ForkContainingChild(0, 0, 0, -3).WithFixedPadding(5),
                (cell, cellBounds) => new GuiElementMainMenuCell(capi, cell, cellBounds) {
                    ShowModifyIcons = false,
                    OnMouseDownOnCellLeft = index => rows[index].Item2(),
                    OnMouseDownOnCellRight = index => rows[index].Item2(),
                },
                rows.Select(row => row.Item1), key)
            .EndClip();
    }

    /// <summary>
    /// Puts a scrollbar back at a saved offset after a rebuild. It sizes the bar from the recorded
    /// visible height and the content's height, then fires the change so the content actually
    /// moves; composing is still true, so the callback doesn't save the offset again.
    /// </summary>
    void restoreScroll(string key, float value)
    {
        var scrollbar = SingleComposer.GetScrollbar(key + "-scroll");
        if (scrollbar is null) return;
        var element = SingleComposer.GetElement(key);
        // the list inside the config element reports its own (unscrolled) world
        // bounds, so reading from it would always say there is nothing to scroll
        var bounds = element is GuiElementConfigList list ? list.innerBounds : element.Bounds;
        // World bounds are computed before the height is read, so the content height used for the
        // scrollbar is current.
        bounds.CalcWorldBounds();
        scrollbar.SetHeights((float)visibleHeights[key], (float)bounds.fixedHeight);
        scrollbar.CurrentYPosition = value;
        scrollbar.TriggerChanged();
    }

    /// <summary>
    /// Ignores events from the rebuild and repeats of the current text. A real change stores the
    /// text, keeps focus for the next rebuild and resets the list scroll. Only the directory is
    /// requested; the rebuild follows from UiChanged.
    /// </summary>
    void onSearch(string text)
    {
        if (composing || text == claims.UiSearch) return;
        claims.UiSearch = text;
        searchFocused = true;
        listScroll = 0;
        claims.RequestUi(ClaimsUiView.Directory, 0, "", text);
    }

    /// <summary>
    /// Sends an operation on a settlement, naming it by both group and town id plus an optional
    /// player uid. It returns true so it can serve as a button handler.
    /// </summary>
    bool send(ClaimsUiOp op, SettlementDetail detail, string playerUid = "")
    {
        claims.SendAction(new ClaimsUiAction {
            Op = op, GroupId = detail.GroupId, TownId = detail.TownId, PlayerUid = playerUid,
        });
        return true;
    }

    /// <summary>
    /// Opens a confirmation and sends only if the player accepts; the button handler returns at
    /// once.
    /// </summary>
    bool confirm(string text, ClaimsUiOp op, SettlementDetail detail,
        string playerUid = "")
    {
        new GuiDialogConfirm(capi, text, ok => { if (ok) send(op, detail, playerUid); }).TryOpen();
        return true;
    }

    bool confirmAction(string text, ClaimsUiAction action)
    {
        new GuiDialogConfirm(capi, text, ok => { if (ok) claims.SendAction(action); }).TryOpen();
        return true;
    }

    /// <summary>
    /// Opens the name-and-colour form. Founding starts from the settlement's name and the first
    /// colour from GetMapColors(0); renaming starts from the nation's name and colour. Only the
    /// founding action carries TownId and only the rename carries NationId.
    /// </summary>
    bool openNationForm(ClaimsOverview overview, bool found)
    {
        form?.TryClose();
        var op = found ? ClaimsUiOp.FoundNation : ClaimsUiOp.RenameNation;
        form = new GuiDialogClaimsForm(capi, claims, Lang.Get(
            found ? "aegisclaims:found-nation-title" : "aegisclaims:rename-nation-title"),
            found ? overview.SettlementName : overview.NationName,
            found ? claims.GetMapColors(0)[0] : overview.NationColor, null,
            Lang.Get(found ? "aegisclaims:found-button" : "aegisclaims:save"),
            (name, color, _) => claims.SendAction(new ClaimsUiAction {
                Op = op, TownId = found ? overview.SettlementId : "",
                NationId = found ? "" : overview.NationId, Name = name, Color = color,
            }), op, 0, true);
        form.TryOpen();
        return true;
    }

    /// <summary>
    /// The found-town form starts with the group's name, the first map colour, the current location
    /// and the group's allowance; the location the form returns is sent along.
    /// </summary>
    bool openFound(SettlementDetail detail)
    {
        form?.TryClose();
        form = new GuiDialogClaimsForm(capi, claims, Lang.Get("aegisclaims:found-title"),
            detail.Name, claims.GetMapColors(0)[0], detail.Here,
            Lang.Get("aegisclaims:found-button"),
            (name, color, here) => claims.SendAction(new ClaimsUiAction {
                Op = ClaimsUiOp.FoundTown, GroupId = detail.GroupId,
                Name = name, Color = color, Here = here,
            }), ClaimsUiOp.FoundTown, detail.Allowance, true);
        form.TryOpen();
        return true;
    }

    /// <summary>
    /// No colour and no location here; the form's colour and location results are discarded.
    /// </summary>
    bool openStartSettlement()
    {
        form?.TryClose();
        form = new GuiDialogClaimsForm(capi, claims,
            Lang.Get("aegisclaims:start-settlement-title"), "", 0, null,
            Lang.Get("aegisclaims:start-button"),
            (name, _, _) => claims.SendAction(new ClaimsUiAction {
                Op = ClaimsUiOp.StartSettlement, Name = name,
            }), ClaimsUiOp.StartSettlement, 0, false);
        form.TryOpen();
        return true;
    }

    bool openNewGroup()
    {
        form?.TryClose();
        form = new GuiDialogClaimsForm(capi, claims, Lang.Get("aegisclaims:new-group-title"),
            "", 0, null, Lang.Get("aegisclaims:create-button"),
            (name, _, _) => claims.SendAction(new ClaimsUiAction {
                Op = ClaimsUiOp.CreateGroup, Name = name,
            }), ClaimsUiOp.CreateGroup, 0, false);
        form.TryOpen();
        return true;
    }

    bool openRename(SettlementDetail detail)
    {
        form?.TryClose();
        form = new GuiDialogClaimsForm(capi, claims, Lang.Get("aegisclaims:rename-title"),
            detail.Name, detail.Color, null, Lang.Get("aegisclaims:save"),
            (name, color, _) => claims.SendAction(new ClaimsUiAction {
                Op = ClaimsUiOp.Rename, TownId = detail.TownId, Name = name, Color = color,
            }), ClaimsUiOp.Rename, 0, true);
        form.TryOpen();
        return true;
    }

    /// <summary>
    /// One description editor at a time; submit decides which operation and target the text is sent
    /// to.
    /// </summary>
    bool openDescription(string title, string description, ClaimsUiOp op, Action<string> submit)
    {
        descriptionForm?.TryClose();
        descriptionForm = new GuiDialogClaimsDescription(capi, claims, title, description, op, submit);
        descriptionForm.TryOpen();
        return true;
    }

    /// <summary>
    /// Passes 0 and true, where openInvite passes the group id and false.
    /// </summary>
    bool openSettlementInvite(string name)
    {
        invite?.TryClose();
        invite = new GuiDialogClaimsInvite(capi, claims, 0, name, true);
        invite.TryOpen();
        return true;
    }

    bool openInvite(SettlementDetail detail)
    {
        invite?.TryClose();
        invite = new GuiDialogClaimsInvite(capi, claims, detail.GroupId, detail.Name, false);
        invite.TryOpen();
        return true;
    }

    /// <summary>
    /// Names the place a location refers to from its kind; kinds not listed fall back to the nation
    /// name alone. Outside the main dimension the dimension name is appended.
    /// </summary>
    static string getHereText(ClaimsHere here)
    {
        var place = here.Kind switch {
            ClaimsHereKind.Wilderness => Lang.Get("aegisclaims:wilderness"),
            ClaimsHereKind.Capital => Lang.Get("aegisclaims:location-capital",
                here.NationName, here.Name),
            ClaimsHereKind.Bastion => Lang.Get("aegisclaims:here-bastion",
                here.NationName, here.Name),
            ClaimsHereKind.Acreage => Lang.Get("aegisclaims:here-acreage",
                here.NationName, here.Name),
            ClaimsHereKind.Town => Lang.Get("aegisclaims:here-town", here.NationName, here.Name),
            _ => here.NationName,
        };
        return here.Dimension == 0 ? place : Lang.Get(
            "aegisclaims:here-dimension", place, getDimension(here.Dimension));
    }

    static string getSpawnName(ClaimsSpawnInfo spawn) => spawn.Kind == ClaimsSpawnKind.Native
        ? Lang.Get("aegisclaims:spawn-native")
        : spawn.Name;

    /// <summary>
    /// A non-custom spawn shows only its dimension. A custom one shows X and Z relative to the
    /// world's default spawn and Y unchanged; for example X 512010 against an origin X of 512000
    /// shows 10.
    /// </summary>
    string getSpawnPoint(ClaimsSpawnInfo spawn)
    {
        if (!spawn.Custom) return Lang.Get("aegisclaims:spawn-default",
            getDimension(spawn.Dimension));
        // horizontal coordinates are shown relative to the world's default spawn
        var origin = capi.World.DefaultSpawnPosition.AsBlockPos;
        return Lang.Get("aegisclaims:spawn-custom",
            spawn.X - origin.X, spawn.Y, spawn.Z - origin.Z, getDimension(spawn.Dimension));
    }

    static string getDimension(int dimension) => dimension == 0
        ? Lang.Get("aegisclaims:dimension-main")
        : Lang.Get("aegisclaims:dimension", dimension);

    /// <summary>
    /// Members are called citizens in towns and members in groups; any other role gets the "none"
    /// text.
    /// </summary>
    static string getRoleName(SettlementRole role, bool town)
    {
        var key = role switch {
            SettlementRole.Leader => "aegisclaims:role-leader",
            SettlementRole.Officer => "aegisclaims:role-officer",
            SettlementRole.Member => town ? "aegisclaims:role-citizen" : "aegisclaims:role-member",
            _ => "aegisclaims:role-none",
        };
        return Lang.Get(key);
    }
}
