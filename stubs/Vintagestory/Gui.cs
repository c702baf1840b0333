// A stand-in for the game Vintage Story: its GUI. A composer keeps the elements added to it, with
// their bounds, so that a player's clicks and typing can be played and the dialog printed; nothing
// is drawn.
using System.Text;
using System.Text.RegularExpressions;
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Builds each dialog as a tree of boxes and prints it as text. Each composer add call hangs
    /// the element's bounds under the box on top of the BeginChildElements stack, numbers it in
    /// order of adding as its tab index, and files it under its key. Compose runs CalcWorldBounds
    /// and then every custom draw callback. CalcWorldBounds first sizes FitToChildren boxes from
    /// the bottom of the tree up, then places every box from the top down, each at its parent's
    /// padded corner. Print joins the title and each element's Describe text.
    /// </summary>
    public enum EnumDialogArea { None, CenterMiddle }
    public enum ElementSizing { Fixed, Percentual, FitToChildren }
    public enum EnumDialogType { Dialog, HUD }
    public enum EnumButtonStyle { None, Normal, Small }
    public enum EnumItemType { Text, Title }

    /// A box in unscaled units: position inside its parent's padding, size, padding.
    public class ElementBounds
    {
        public ElementBounds ParentBounds;
        public List<ElementBounds> ChildBounds = [];
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY;
        public ElementSizing horizontalSizing, verticalSizing;
        public EnumDialogArea Alignment;
        /// The scaled position of the padded box's corner.
        public double renderX, renderY;

        private static double scale => RuntimeEnv.GUIScale;
        public ElementSizing BothSizing { set => horizontalSizing = verticalSizing = value; }
        public double absX => renderX + fixedPaddingX * scale;
        public double absY => renderY + fixedPaddingY * scale;
        public double InnerWidth => fixedWidth * scale;
        public double InnerHeight => fixedHeight * scale;
        public double OuterWidth => (fixedWidth + 2 * fixedPaddingX) * scale;
        public double OuterHeight => (fixedHeight + 2 * fixedPaddingY) * scale;

        public static ElementBounds Fixed(double x, double y, double width, double height) =>
            new() { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public static ElementBounds Fill => new() { BothSizing = ElementSizing.Percentual };

        public ElementBounds WithParent(ElementBounds parent)
        {
            ParentBounds?.ChildBounds.Remove(this);
            ParentBounds = parent;
            parent.ChildBounds.Add(this);
            return this;
        }

        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithFixedPosition(double x, double y) { fixedX = x; fixedY = y; return this; }
        public ElementBounds WithFixedSize(double width, double height) { fixedWidth = width; fixedHeight = height; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds WithAlignment(EnumDialogArea area) { Alignment = area; return this; }
        public ElementBounds FlatCopy()
        {
            var copy = (ElementBounds)MemberwiseClone();
            copy.ChildBounds = [];
            return copy;
        }
        public ElementBounds RightCopy() => Fixed(fixedX + fixedWidth, fixedY, fixedWidth, fixedHeight);
        public ElementBounds BelowCopy(double x = 0, double y = 0) => Fixed(fixedX + x, fixedY + fixedHeight + y, fixedWidth, fixedHeight);
        public ElementBounds FixedUnder(ElementBounds other, double spacing = 0)
        {
            fixedY += other.fixedY + other.fixedHeight + 2 * other.fixedPaddingY + spacing;
            return this;
        }

        /// A child inside this box, the given distances from its edges.
        public ElementBounds ForkContainingChild(double left, double top, double right, double bottom) =>
            Fixed(left, top, fixedWidth - left - right, fixedHeight - top - bottom).WithParent(this);

        /// A parent around this box, reaching the given distances beyond its edges.
        public ElementBounds ForkBoundingParent(double left, double top, double right, double bottom)
        {
            var parent = Fixed(fixedX, fixedY, fixedWidth + left + right, fixedHeight + top + bottom);
            if (ParentBounds != null) parent.WithParent(ParentBounds);
            fixedX = left;
            fixedY = top;
            return WithParent(parent);
        }

        public bool PointInside(double x, double y) => x >= absX && x < absX + InnerWidth && y >= absY && y < absY + InnerHeight;
        /// <summary>
        /// This stub's MarkDirtyRecursive does nothing, unlike the game's, which marks the bounds
        /// and their children to be laid out again. Here new sizes take effect only when
        /// CalcWorldBounds runs again, for example through ReCompose.
        /// </summary>
        public void MarkDirtyRecursive() { }

        private void calcSize()
        {
            foreach (var child in ChildBounds) child.calcSize();
            if (horizontalSizing == ElementSizing.FitToChildren)
                fixedWidth = ChildBounds.Select(child => child.fixedX + child.OuterWidth / scale).DefaultIfEmpty(0).Max();
            if (verticalSizing == ElementSizing.FitToChildren)
                fixedHeight = ChildBounds.Select(child => child.fixedY + child.OuterHeight / scale).DefaultIfEmpty(0).Max();
        }

        private void calcPosition()
        {
            if (ParentBounds == null)
            {
                // A root box is placed in a fixed 1920 by 1080 window in this stub, unlike the
                // game, which uses the real window size. For example, at scale 1 a centred root
                // that is 400 wide outside gets renderX (1920 - 400) / 2 = 760.
                var window = new ElementBounds { fixedWidth = 1920 / scale, fixedHeight = 1080 / scale };
                renderX = Alignment == EnumDialogArea.CenterMiddle ? (window.InnerWidth - OuterWidth) / 2 : fixedX * scale;
                renderY = Alignment == EnumDialogArea.CenterMiddle ? (window.InnerHeight - OuterHeight) / 2 : fixedY * scale;
            }
            else
            {
                if (horizontalSizing == ElementSizing.Percentual) fixedWidth = ParentBounds.fixedWidth - 2 * fixedPaddingX;
                if (verticalSizing == ElementSizing.Percentual) fixedHeight = ParentBounds.fixedHeight - 2 * fixedPaddingY;
                renderX = ParentBounds.absX + fixedX * scale;
                renderY = ParentBounds.absY + fixedY * scale;
            }
            foreach (var child in ChildBounds) child.calcPosition();
        }

        public void CalcWorldBounds()
        {
            calcSize();
            calcPosition();
        }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new() { BothSizing = ElementSizing.FitToChildren };

        public static ElementBounds VerticalScrollbar(ElementBounds parent) =>
            ElementBounds.Fixed(parent.fixedX + parent.fixedWidth + 3, parent.fixedY, 20, parent.fixedHeight);
    }

    public class GuiElement(ICoreClientAPI capi, ElementBounds bounds)
    {
        protected ICoreClientAPI api = capi;
        public ElementBounds Bounds = bounds;
        public int TabIndex;
        public static double scaled(double value) => value * RuntimeEnv.GUIScale;
        /// What the element shows, for printing; null shows nothing.
        public virtual string Describe() => null;
    }

    public class GuiElementTextBase(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : GuiElement(capi, bounds)
    {
        public string Text { get; set; } = text;
        public CairoFont Font => font;
        public override string Describe() => string.IsNullOrEmpty(Text) ? null : Text;
    }

    public class GuiElementStaticText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds)
        : GuiElementTextBase(capi, text, font, bounds);

    public class GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds)
        : GuiElementTextBase(capi, text, font, bounds)
    {
        public TextDrawUtil textUtil = new();
        /// <summary>
        /// The autoHeight, forceRedraw and async flags are ignored in this stub. In the game,
        /// autoHeight also sets the bounds' height to fit the new text. Here only the stored Text
        /// changes.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
    }

    public class GuiElementTextButton(ICoreClientAPI capi, string text, ActionConsumable onClick, ElementBounds bounds)
        : GuiElementTextBase(capi, text, CairoFont.SmallButtonText(), bounds)
    {
        public bool Enabled { get; set; } = true;
        public void Click() { if (Enabled) onClick(); }
        public override string Describe() => $"[{Text}]" + (Enabled ? "" : " (disabled)");
    }

    public class GuiElementEditableTextBase(ICoreClientAPI capi, Action<string> onChanged, ElementBounds bounds) : GuiElement(capi, bounds)
    {
        private string text = "", placeholder = "";
        private int maxLength = int.MaxValue;
        public bool HasFocus;
        public void SetMaxLength(int length) => maxLength = length;
        public void SetPlaceHolderText(string text) => placeholder = text;
        public string GetText() => text;

        /// Like typing: the text changes and the change handler is called.
        public void SetValue(string value, bool setCaretPosToEnd = true)
        {
            text = value.Length > maxLength ? value[..maxLength] : value;
            onChanged?.Invoke(text);
        }

        public override string Describe() => $"<{(text.Length > 0 ? text : placeholder)}>";
    }

    public class GuiElementTextInput(ICoreClientAPI capi, Action<string> onChanged, ElementBounds bounds)
        : GuiElementEditableTextBase(capi, onChanged, bounds);

    public class GuiElementTextArea(ICoreClientAPI capi, Action<string> onChanged, ElementBounds bounds)
        : GuiElementEditableTextBase(capi, onChanged, bounds);

    public class GuiElementNumberInput(ICoreClientAPI capi, Action<string> onChanged, ElementBounds bounds)
        : GuiElementTextInput(capi, onChanged, bounds)
    {
        public void SetValue(float value) => SetValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public delegate void SelectionChangedDelegate(string code, bool selected);

    public class GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex,
        SelectionChangedDelegate onSelectionChanged, ElementBounds bounds) : GuiElement(capi, bounds)
    {
        public int SelectedIndex = selectedIndex;
        public string[] Values => values;

        public void Select(string value)
        {
            SelectedIndex = Array.IndexOf(values, value);
            onSelectionChanged(value, true);
        }

        public override string Describe() => $"{{{(SelectedIndex >= 0 && SelectedIndex < names.Length ? names[SelectedIndex] : "")}}}";
    }

    public class GuiTab
    {
        public string Name;
        public int DataInt;
    }

    public class GuiElementHorizontalTabs(ICoreClientAPI capi, GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked)
        : GuiElement(capi, bounds)
    {
        /// The array index of the active tab.
        public int activeElement;
        public GuiTab[] Tabs => tabs;

        public void Click(int index)
        {
            activeElement = index;
            onTabClicked(tabs[index].DataInt);
        }

        public override string Describe() =>
            string.Join(" ", tabs.Select((tab, index) => index == activeElement ? $"*{tab.Name}*" : tab.Name));
    }

    public class GuiElementColorListPicker(ICoreClientAPI capi, int[] colors, Action<int> onSelect, ElementBounds bounds)
        : GuiElement(capi, bounds)
    {
        public int Selected;
        public int[] Colors => colors;
        public void Pick(int index) { Selected = index; onSelect(index); }
    }

    public class GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds)
        : GuiElement(capi, bounds)
    {
        public float CurrentYPosition;
        public float VisibleHeight, TotalHeight;
        public void SetHeights(float visibleHeight, float totalHeight) { VisibleHeight = visibleHeight; TotalHeight = totalHeight; }
        public void TriggerChanged() => onNewScrollbarValue(CurrentYPosition);
    }

    public class ConfigItem
    {
        public EnumItemType Type;
        public string Key, Value;
    }

    public delegate void ConfigItemClickDelegate(int index, int indexWithoutTitles);

    public class GuiElementConfigList(ICoreClientAPI capi, List<ConfigItem> items, ElementBounds bounds) : GuiElement(capi, bounds)
    {
        public double leftWidthRel = 0.3, rightWidthRel = 0.5;
        public ElementBounds innerBounds = bounds.FlatCopy();
        public List<ConfigItem> Items => items;

        /// Lays the rows out again: each takes 30 units.
        public void Refresh() => innerBounds.fixedHeight = items.Count * 30;

        public override string Describe() => string.Join("\n", items.Select(item =>
            item.Type == EnumItemType.Title ? $"== {item.Key} ==" : $"{item.Key}: {item.Value}"));
    }

    public class SavegameCellEntry
    {
        public string Title, DetailText, RightTopText;
        public bool Selected;
        public CairoFont TitleFont;
    }

    public interface IGuiElementCell
    {
        ElementBounds Bounds { get; }
    }

    public delegate IGuiElementCell OnRequireCell<T>(T cell, ElementBounds bounds);

    public class GuiElementMainMenuCell(ICoreClientAPI capi, SavegameCellEntry cell, ElementBounds bounds)
        : GuiElement(capi, bounds), IGuiElementCell
    {
        ElementBounds IGuiElementCell.Bounds => Bounds;
        public SavegameCellEntry Cell => cell;
        public bool ShowModifyIcons = true;
        public Action<int> OnMouseDownOnCellLeft, OnMouseDownOnCellRight;
    }

    /// A cell list's rows, whatever its entry type.
    public class GuiElementCellListBase(ICoreClientAPI capi, ElementBounds bounds, List<IGuiElementCell> cells)
        : GuiElement(capi, bounds)
    {
        public readonly List<IGuiElementCell> Cells = cells;

        /// The index of the row with that title, or -1.
        public int IndexOf(string title) => Cells.FindIndex(cell => cell is GuiElementMainMenuCell row && row.Cell.Title == title);

        /// Clicks the row as the mouse does, on its left part.
        public void Click(int index)
        {
            if (Cells[index] is GuiElementMainMenuCell cell) cell.OnMouseDownOnCellLeft?.Invoke(index);
        }

        public override string Describe() => string.Join("\n", Cells.OfType<GuiElementMainMenuCell>().Select(cell =>
            $"{(cell.Cell.Selected ? "> " : "- ")}{cell.Cell.Title}" +
            (string.IsNullOrEmpty(cell.Cell.RightTopText) ? "" : $" ({cell.Cell.RightTopText})") +
            (string.IsNullOrEmpty(cell.Cell.DetailText) ? "" : $" | {cell.Cell.DetailText}")));
    }

    public class GuiElementCellList<T>(ICoreClientAPI capi, ElementBounds bounds, OnRequireCell<T> createCell, IEnumerable<T> cells)
        : GuiElementCellListBase(capi, bounds, [.. cells.Select((cell, index) =>
            createCell(cell, ElementBounds.Fixed(0, index * 70, bounds.fixedWidth, 64).WithParent(bounds)))]);

    public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);

    public class GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds draw) : GuiElement(capi, bounds)
    {
        /// Draws onto a surface of the element's size.
        public void Draw()
        {
            using var surface = new ImageSurface(Format.Argb32, Math.Max(1, (int)Bounds.InnerWidth), Math.Max(1, (int)Bounds.InnerHeight));
            using var ctx = new Context(surface);
            draw(ctx, surface, Bounds);
        }
    }

    public class GuiComposer(ICoreClientAPI capi, ElementBounds bounds, string dialogName) : IDisposable
    {
        public readonly string DialogName = dialogName;
        public ElementBounds Bounds = bounds;
        public bool Enabled = true;
        public string Title;
        public readonly List<GuiElement> Elements = [];
        private readonly Dictionary<string, GuiElement> keyed = [];
        private readonly Stack<ElementBounds> parents = new([bounds]);

        private GuiComposer add(GuiElement element, string key = null)
        {
            if (element.Bounds.ParentBounds == null) element.Bounds.WithParent(parents.Peek());
            element.TabIndex = Elements.Count;
            Elements.Add(element);
            if (key != null) keyed[key] = element;
            return this;
        }

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) =>
            add(new GuiElement(capi, bounds));

        /// <summary>
        /// The onClose handler is ignored in this stub. In the game, the title bar has a close
        /// button that calls it. Here only the title for Print is kept.
        /// </summary>
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null)
        {
            Title = text;
            return this;
        }

        public GuiComposer BeginChildElements(ElementBounds bounds)
        {
            if (bounds.ParentBounds == null) bounds.WithParent(parents.Peek());
            parents.Push(bounds);
            return this;
        }

        public GuiComposer EndChildElements() { parents.Pop(); return this; }
        public GuiComposer BeginClip(ElementBounds bounds) => BeginChildElements(bounds);
        public GuiComposer EndClip() => EndChildElements();
        public GuiComposer AddInset(ElementBounds bounds, int depth = 4, float brightness = 0.85f) => add(new GuiElement(capi, bounds));

        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null) =>
            add(new GuiElementStaticText(capi, text, font, bounds), key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) =>
            add(new GuiElementDynamicText(capi, text, font, bounds), key);
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds,
            EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            add(new GuiElementTextButton(capi, text, onClick, bounds), key);
        public GuiComposer AddTextInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) =>
            add(new GuiElementTextInput(capi, onTextChanged, bounds), key);
        public GuiComposer AddTextArea(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) =>
            add(new GuiElementTextArea(capi, onTextChanged, bounds), key);
        public GuiComposer AddNumberInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) =>
            add(new GuiElementNumberInput(capi, onTextChanged, bounds), key);
        public GuiComposer AddDropDown(string[] values, string[] names, int selectedIndex,
            SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, string key = null) =>
            add(new GuiElementDropDown(capi, values, names, selectedIndex, onSelectionChanged, bounds), key);
        public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked,
            CairoFont font, CairoFont selectedFont, string key = null) =>
            add(new GuiElementHorizontalTabs(capi, tabs, bounds, onTabClicked), key);
        /// <summary>
        /// maxLineWidth is ignored in this stub. In the game, it wraps the swatches onto new lines.
        /// Here the picker keeps only the start bounds.
        /// </summary>
        public GuiComposer AddColorListPicker(int[] colors, Action<int> onToggle, ElementBounds startBounds, int maxLineWidth, string key = null) =>
            add(new GuiElementColorListPicker(capi, colors, onToggle, startBounds), key);
        public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null) =>
            add(new GuiElementScrollbar(capi, onNewScrollbarValue, bounds), key);
        /// <summary>
        /// onItemClick is ignored in this stub. In the game, it is called when a row is clicked.
        /// Here no row click can reach the handler.
        /// </summary>
        public GuiComposer AddConfigList(List<ConfigItem> items, ConfigItemClickDelegate onItemClick, CairoFont font,
            ElementBounds bounds, string key = null) =>
            add(new GuiElementConfigList(capi, items, bounds), key);
        public GuiComposer AddCellList<T>(ElementBounds bounds, OnRequireCell<T> cellCreator, IEnumerable<T> cells, string key = null) =>
            add(new GuiElementCellList<T>(capi, bounds, cellCreator, cells), key);
        public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null) =>
            add(new GuiElementCustomDraw(capi, bounds, onDraw), key);
        public GuiComposer AddElement(GuiElement element, string key = null) => add(element, key);

        /// <summary>
        /// focusFirstElement is ignored in this stub. In the game, it gives focus to the first
        /// element that can take it. Here no input has focus until FocusElement is called.
        /// </summary>
        public GuiComposer Compose(bool focusFirstElement = true)
        {
            ReCompose();
            return this;
        }

        public void ReCompose()
        {
            Bounds.CalcWorldBounds();
            foreach (var draw in Elements.OfType<GuiElementCustomDraw>()) draw.Draw();
        }

        public GuiElement GetElement(string key) => keyed.GetValueOrDefault(key);
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementTextButton GetButton(string key) => GetElement(key) as GuiElementTextButton;
        public GuiElementTextInput GetTextInput(string key) => GetElement(key) as GuiElementTextInput;
        public GuiElementTextArea GetTextArea(string key) => GetElement(key) as GuiElementTextArea;
        public GuiElementNumberInput GetNumberInput(string key) => GetElement(key) as GuiElementNumberInput;
        public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;
        public GuiElementHorizontalTabs GetHorizontalTabs(string key) => GetElement(key) as GuiElementHorizontalTabs;
        public GuiElementConfigList GetConfigList(string key) => GetElement(key) as GuiElementConfigList;
        public GuiElementCellList<T> GetCellList<T>(string key) => GetElement(key) as GuiElementCellList<T>;

        public void ColorListPickerSetValue(string key, int index)
        {
            if (GetElement(key) is GuiElementColorListPicker picker) picker.Selected = index;
        }

        public void FocusElement(int tabIndex)
        {
            foreach (var input in Elements.OfType<GuiElementEditableTextBase>()) input.HasFocus = input.TabIndex == tabIndex;
        }

        /// <summary>
        /// The empty Dispose differs from the game, which frees the composer's element textures
        /// there. Here nothing is held that needs freeing.
        /// </summary>
        public void Dispose() { }

        /// What the composer shows: title, then each element in order.
        public string Print()
        {
            var text = new StringBuilder();
            if (Title != null) text.AppendLine($"# {Title}");
            foreach (var line in Elements.Select(element => element.Describe()).Where(line => line != null)) text.AppendLine(line);
            return text.ToString();
        }
    }

    /// A dialog's composers by key; a missing key gives null.
    public class DialogComposers : IEnumerable<KeyValuePair<string, GuiComposer>>
    {
        private readonly Dictionary<string, GuiComposer> composers = [];

        public GuiComposer this[string key]
        {
            get => composers.GetValueOrDefault(key);
            set => composers[key] = value;
        }

        public IEnumerator<KeyValuePair<string, GuiComposer>> GetEnumerator() => composers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class GuiDialog(ICoreClientAPI capi)
    {
        protected ICoreClientAPI capi = capi;
        private bool opened;
        public DialogComposers Composers = new();
        public event Action OnClosed;
        public virtual GuiComposer SingleComposer { get => Composers["single"]; set => Composers["single"] = value; }
        public abstract string ToggleKeyCombinationCode { get; }
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual bool IsOpened() => opened;
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }

        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            OnClosed?.Invoke();
            return true;
        }

        /// What the dialog shows, composer by composer.
        public string Print() => string.Concat(Composers.Where(entry => entry.Value.Enabled).Select(entry => entry.Value.Print()));
    }

    public class GuiDialogConfirm : GuiDialog
    {
        public GuiDialogConfirm(ICoreClientAPI capi, string text, Action<bool> onConfirm) : base(capi)
        {
            var bounds = ElementBounds.Fixed(0, 0, 400, 100);
            SingleComposer = capi.Gui.CreateCompo("confirmdialog", ElementStdBounds.AutosizedMainDialog)
                .AddStaticText(text, CairoFont.WhiteSmallText(), bounds)
                .AddSmallButton(Lang.Get("No"), () => { TryClose(); onConfirm(false); return true; }, ElementBounds.Fixed(0, 110, 100, 25))
                .AddSmallButton(Lang.Get("Yes"), () => { TryClose(); onConfirm(true); return true; }, ElementBounds.Fixed(300, 110, 100, 25))
                .Compose();
        }

        public override string ToggleKeyCombinationCode => null;
    }

    /// The character dialog; mods add tabs with a handler that composes each.
    public abstract class GuiDialogCharacterBase(ICoreClientAPI capi) : GuiDialog(capi)
    {
        public List<GuiTab> Tabs = [];
        public List<Action<GuiComposer>> RenderTabHandlers = [];
        public event Action<int> TabClicked;
        protected void OnTabClicked(int tab) => TabClicked?.Invoke(tab);
    }

    public abstract class HudElement(ICoreClientAPI capi) : GuiDialog(capi)
    {
        public override EnumDialogType DialogType => EnumDialogType.HUD;
    }

    public class RichTextComponentBase
    {
        public string DisplayText;
    }

    public class RichTextComponent : RichTextComponentBase { }

    public class LinkTextComponent : RichTextComponentBase
    {
        public string Href;
    }

    public static class VtmlUtil
    {
        /// Splits the text into plain parts and &lt;a href&gt; links.
        public static RichTextComponentBase[] Richtextify(ICoreClientAPI capi, string vtml, CairoFont font,
            Action<LinkTextComponent> didClickLink = null)
        {
            var parts = new List<RichTextComponentBase>();
            var last = 0;
            // Only <a href="..."> links are recognised in this stub. Any other VTML tag, such as a
            // font or line break tag, stays as literal characters in the plain parts, unlike the
            // game, which parses full VTML markup.
            foreach (Match link in Regex.Matches(vtml, "<a href=\"([^\"]*)\">(.*?)</a>"))
            {
                if (link.Index > last) parts.Add(new RichTextComponent { DisplayText = vtml[last..link.Index] });
                parts.Add(new LinkTextComponent { Href = link.Groups[1].Value, DisplayText = link.Groups[2].Value });
                last = link.Index + link.Length;
            }
            if (last < vtml.Length) parts.Add(new RichTextComponent { DisplayText = vtml[last..] });
            return [.. parts];
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;

    /// The coordinates HUD: every 250 ms it shows where the player stands.
    public class HudElementCoordinates : HudElement
    {
        public HudElementCoordinates(ICoreClientAPI capi) : base(capi)
        {
            var frame = ElementBounds.Fixed(0, 0, 200, 48);
            SingleComposer = capi.Gui.CreateCompo("coordinateshud", frame)
                .AddDynamicText("", CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 0, 200, 48).WithParent(frame), "text")
                .Compose();
        }

        public override string ToggleKeyCombinationCode => "coordinateshud";

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Every250ms(float dt)
        {
            var pos = capi.World.Player.Entity.Pos.AsBlockPos;
            var text = $"{pos.X}, {pos.Y}, {pos.Z}";
            SingleComposer.GetDynamicText("text").SetNewText(text, false, false, false);
        }
    }
}
