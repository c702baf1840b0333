/*
 * Asks for a name and optionally a colour. When a ClaimsHere is given, it also shows an info line
 * containing the allowance. The palette comes from ClaimsSystem.GetMapColors for the starting
 * colour, and picking a swatch writes that colour into the color field. Save trims the name and
 * passes name, color and here to the submit callback. Result handling mirrors the description
 * dialog, except that a "moved" error carrying a new ClaimsHere replaces here and redraws the info
 * line.
 */
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace AegisClaims;

public class GuiDialogClaimsForm : GuiDialog
{
    const double labelWidth = 120;
    const double inputWidth = 270;
    readonly ClaimsSystem claims;
    readonly string title;
    readonly string saveLabel;
    readonly Action<string, int, ClaimsHere> submit;
    readonly ClaimsUiOp op;
    /// <summary>
    /// This number is substituted into the info text, which is only shown when here is non-null.
    /// </summary>
    readonly int allowance;
    readonly int[] colors;
    readonly bool pickColor;
    /// <summary>
    /// Null suppresses the info line. It is replaced when a "moved" result carries a new location,
    /// so the next Save submits the updated one.
    /// </summary>
    ClaimsHere here;
    int color;
    string error = "";
    public override string ToggleKeyCombinationCode => null;
    public GuiDialogClaimsForm(ICoreClientAPI capi, ClaimsSystem claims, string title, string name, int color,
        ClaimsHere here, string saveLabel, Action<string, int, ClaimsHere> submit, ClaimsUiOp op, int allowance,
        bool pickColor = true)
        : base(capi)
    {
        this.claims = claims;
        this.title = title;
        this.saveLabel = saveLabel;
        this.submit = submit;
        this.op = op;
        this.allowance = allowance;
        this.color = color;
        this.here = here;
        this.pickColor = pickColor;
        colors = claims.GetMapColors(color);
        compose(name);
    }
    public override void OnGuiOpened()
    {
        claims.UiResult += onResult;
        claims.UiChanged += onChanged;
    }
    public override void OnGuiClosed()
    {
        claims.UiResult -= onResult;
        claims.UiChanged -= onChanged;
    }
    void compose(string name)
    {
        var nameLabel = ElementBounds.Fixed(0, GuiStyle.TitleBarHeight + 5, labelWidth, 25);
        var nameInput = nameLabel.RightCopy().WithFixedWidth(inputWidth);
        var dialog = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        dialog.BothSizing = ElementSizing.FitToChildren;
        var swatch = 22;
        // Computes how many rows the picker wraps into at 390 pixels wide, at 27 pixels per swatch
        // (22 plus a 5 gap). For example, 30 colours need 810 / 390 = 2.08, rounded up to 3 rows.
        var rows = (int)Math.Ceiling(colors.Length * (swatch + 5) / 390.0);
        // The info area has zero height when there is no here, which pulls the error text and
        // buttons up.
        var info = ElementBounds.Fixed(0, 0, 390, here == null ? 0 : 75);
        var compo = capi.Gui
            .CreateCompo("aegisclaims-form", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle))
            .AddShadedDialogBG(dialog, false, 5, 0.75f)
            .AddDialogTitleBar(title, () => TryClose())
            .BeginChildElements(dialog)
            .AddStaticText(Lang.Get("aegisclaims:form-name"), CairoFont.WhiteSmallText(), nameLabel)
            .AddTextInput(nameInput, _ => { }, CairoFont.TextInput(), "name");
        // nameLabel is reassigned to the colour label's bounds. Because of this, the info text
        // below is anchored under the colour label rather than under the name row.
        if (pickColor)
            compo.AddStaticText(Lang.Get("aegisclaims:form-colour"), CairoFont.WhiteSmallText(),
                    nameLabel = nameLabel.BelowCopy(0, 12))
                .AddColorListPicker(colors, index => color = colors[index], nameLabel.BelowCopy(0, 5).WithFixedSize(swatch, swatch),
                    390, "colorpicker");
        SingleComposer = compo
            .AddDynamicText(getInfo(), CairoFont.WhiteSmallText(), info.FixedUnder(nameLabel, pickColor ? 15 + rows * (swatch + 5) : 10), "info")
            .AddDynamicText(error, CairoFont.WhiteSmallText().WithColor(GuiStyle.ErrorTextColor),
                ElementBounds.Fixed(0, 0, 390, 40).FixedUnder(info, 5), "error")
            .AddSmallButton(Lang.Get("aegisclaims:cancel"), () => TryClose(),
                ElementBounds.Fixed(0, 0, 100, 25).FixedUnder(info, 50))
            .AddSmallButton(saveLabel, onSave, ElementBounds.Fixed(inputWidth, 0, labelWidth, 25).FixedUnder(info, 50), EnumButtonStyle.Normal, "save")
            .EndChildElements()
            .Compose();
        SingleComposer.GetTextInput("name").SetValue(name, true);
        if (pickColor)
            SingleComposer.ColorListPickerSetValue("colorpicker", Math.Max(0, Array.IndexOf(colors, color)));
    }
    string getInfo()
    {
        if (here == null) return "";
        // The bastion rule only chooses between two language keys; both receive allowance as their
        // argument.
        return Lang.Get(claims.Rules.UseBastions ? "aegisclaims:found-info" : "aegisclaims:found-info-plain", allowance);
    }
    bool onSave()
    {
        // While an action is pending, the click is swallowed.
        if (claims.PendingAction != 0) return true;
        var name = SingleComposer.GetTextInput("name").GetText().Trim();
        submit(name, color, here);
        return true;
    }
    void onChanged() => SingleComposer.GetButton("save").Enabled = claims.PendingAction == 0;
    void onResult(ClaimsUiResult result)
    {
        if (result.Op != op) return;
        if (result.Error.Length == 0) { TryClose(); return; }
        // A "moved" result still shows its error text below, but it first swaps in the new
        // location and recomputes the info line.
        if (result.Error == "moved" && result.Here != null)
        {
            here = result.Here;
            SingleComposer.GetDynamicText("info").SetNewText(getInfo());
        }
        error = Lang.Get("aegisclaims:error-" + result.Error);
        SingleComposer.GetDynamicText("error").SetNewText(error);
    }
}
