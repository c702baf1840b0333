/*
 * Shows a modal text-area dialog that edits a description and reports the outcome of one
 * operation. The caller supplies the initial text, the op to listen for and a submit callback.
 * Save flattens the text to a single line and hands it to submit. While the dialog is open it
 * listens to ClaimsSystem's UiResult and UiChanged events. A result carrying its op closes the
 * dialog on success or shows the localized error, and UiChanged enables Save only when no action
 * is pending.
 */
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace AegisClaims;

public class GuiDialogClaimsDescription : GuiDialog
{
    const double width = 390;
    /// <summary>
    /// Applied to the text area after Compose, so typed text is capped at 300 characters.
    /// </summary>
    const int maxLength = 300;
    readonly ClaimsSystem claims;
    readonly string title;
    readonly ClaimsUiOp op;
    readonly Action<string> submit;
    public override string ToggleKeyCombinationCode => null;
    public GuiDialogClaimsDescription(ICoreClientAPI capi, ClaimsSystem claims, string title, string description, ClaimsUiOp op, Action<string> submit)
        : base(capi)
    {
        this.claims = claims;
        this.title = title;
        this.op = op;
        this.submit = submit;
        compose(description);
    }
    public override void OnGuiOpened()
    {
        // These handlers are attached only while the dialog is open and are detached in
        // OnGuiClosed, so a closed dialog neither reacts to results nor touches a disposed
        // composer.
        claims.UiResult += onResult;
        claims.UiChanged += onChanged;
    }
    public override void OnGuiClosed()
    {
        claims.UiResult -= onResult;
        claims.UiChanged -= onChanged;
    }
    void compose(string description)
    {
        var label = ElementBounds.Fixed(0, GuiStyle.TitleBarHeight + 5, width, 25);
        var input = ElementBounds.Fixed(0, 0, width, 110).FixedUnder(label, 5);
        var status = ElementBounds.Fixed(0, 0, width, 40).FixedUnder(input, 5);
        var dialog = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        dialog.BothSizing = ElementSizing.FitToChildren;
        SingleComposer = capi.Gui
            .CreateCompo("aegisclaims-description", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle))
            .AddShadedDialogBG(dialog, false, 5, 0.75f)
            .AddDialogTitleBar(title, () => TryClose())
            .BeginChildElements(dialog)
            .AddStaticText(Lang.Get("aegisclaims:form-description"), CairoFont.WhiteSmallText(), label)
            .AddTextArea(input, _ => { }, CairoFont.TextInput(), "description")
            .AddDynamicText("", CairoFont.WhiteSmallText().WithColor(GuiStyle.ErrorTextColor), status, "error")
            .AddSmallButton(Lang.Get("aegisclaims:cancel"), () => TryClose(), ElementBounds.Fixed(0, 0, 100, 25).FixedUnder(status, 5))
            .AddSmallButton(Lang.Get("aegisclaims:save"), onSave, ElementBounds.Fixed(270, 0, 120, 25).FixedUnder(status, 5), EnumButtonStyle.Normal, "save")
            .EndChildElements()
            .Compose();
        var target = SingleComposer.GetTextArea("description");
        target.SetMaxLength(maxLength);
        // The initial text is set after Compose because the text area can only be looked up once
        // the composer is built.
        target.SetValue(description, true);
    }
    bool onSave()
    {
        // A nonzero PendingAction means an action is already in flight. Save then does nothing but
        // still returns true to mark the click as handled.
        if (claims.PendingAction != 0) return true;
        // Line breaks are removed. For example, "Hello\r\n  world \n" yields "Hello" and "world"
        // (empty and whitespace-only pieces are dropped) and is submitted as "Hello world".
        var lines = SingleComposer.GetTextArea("description").GetText()
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        submit(string.Join(' ', lines));
        return true;
    }
    void onChanged() => SingleComposer.GetButton("save").Enabled = claims.PendingAction == 0;
    void onResult(ClaimsUiResult result)
    {
        // Results for other operations are ignored. An empty Error means success, and any other
        // value is looked up as an "error-" language key.
        if (result.Op != op) return;
        if (result.Error.Length == 0) { TryClose(); return; }
        SingleComposer.GetDynamicText("error").SetNewText(Lang.Get("aegisclaims:error-" + result.Error));
    }
}
