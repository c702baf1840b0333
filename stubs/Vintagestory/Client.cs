// A stand-in for the game Vintage Story: the client API, its GUI and its renderer. Nothing is
// drawn: composers keep the elements added to them, render calls are recorded, and text is
// measured with Cairo.
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        IClientNetworkAPI Network { get; }
        ClientEventAPI Event { get; }
        InputAPI Input { get; }
        GuiAPI Gui { get; }
        RenderAPI Render { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
        void RegisterLinkProtocol(string protocolname, Action<LinkTextComponent> onLinkClicked);
    }

    public delegate EnumWorldAccessResponse TestBlockAccessDelegate(IPlayer player, BlockSelection blockSel,
        EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response);
    public delegate void ClientChatLineDelegate(int groupId, ref string message, ref EnumHandling handled);

    public class ClientEventAPI
    {
        public event Action LevelFinalize;
        public event Action LeaveWorld;
        public event TestBlockAccessDelegate OnTestBlockAccess;
        public event ClientChatLineDelegate OnSendChatMessage;
        private readonly Dictionary<long, (Action<float> OnTick, int Interval, long Last)> listeners = [];
        private long listenerId;

        public long RegisterGameTickListener(Action<float> onTick, int millisecondInterval)
        {
            listeners[++listenerId] = (onTick, millisecondInterval, 0);
            return listenerId;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

        /// Runs each listener whose interval has passed. Listeners keep their cadence, so one that
        /// runs late in a frame runs again sooner.
        public void Tick(long now)
        {
            foreach (var (id, (onTick, interval, last)) in listeners.ToList())
            {
                if (now - last < interval || !listeners.ContainsKey(id)) continue;
                listeners[id] = (onTick, interval, now - (now - last) % interval);
                onTick((now - last) / 1000f);
            }
        }

        public void TriggerLevelFinalize() => LevelFinalize?.Invoke();
        public void TriggerLeaveWorld() => LeaveWorld?.Invoke();

        /// The game's access check: each handler may narrow the answer of the ones before it.
        public EnumWorldAccessResponse TestBlockAccess(IPlayer player, BlockSelection selection,
            EnumBlockAccessFlags flags, out string claimant)
        {
            claimant = null;
            var response = EnumWorldAccessResponse.Granted;
            foreach (var handler in OnTestBlockAccess?.GetInvocationList().Cast<TestBlockAccessDelegate>() ?? [])
                response = handler(player, selection, flags, ref claimant, response);
            return response;
        }

        /// Returns whether the message goes on to the server.
        public bool SendChatMessage(string message)
        {
            var handled = EnumHandling.PassThrough;
            OnSendChatMessage?.Invoke(0, ref message, ref handled);
            return handled == EnumHandling.PassThrough;
        }
    }

    public enum GlKeys { L, M, C, Escape }
    public enum HotkeyType { CharacterControls, GUIOrOtherControls }

    public class KeyCombination
    {
        public GlKeys KeyCode;
    }

    public class HotKey
    {
        public string Code, Name;
        public GlKeys Key;
        public ActionConsumable<KeyCombination> Handler;
    }

    public class MouseButtonState
    {
        public bool Left, Middle, Right;
    }

    public class InputAPI
    {
        public readonly Dictionary<string, HotKey> HotKeys = [];
        public MouseButtonState MouseButton { get; } = new();
        public int MouseX { get; set; }
        public int MouseY { get; set; }

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls) =>
            HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, Key = key };

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) =>
            HotKeys[hotkeyCode].Handler = handler;
    }

    public class MouseEvent(int x, int y, EnumMouseButton button = EnumMouseButton.None)
    {
        public int X => x;
        public int Y => y;
        public EnumMouseButton Button => button;
        public bool Handled { get; set; }
    }

    public class LoadedTexture : IDisposable
    {
        public int TextureId, Width, Height;

        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height)
        {
            TextureId = textureId;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Dispose only clears the id here, while the game also deletes the texture.
        /// </summary>
        public void Dispose() => TextureId = 0;
    }

    public class TextTextureUtil(ICoreClientAPI capi)
    {
        /// The text of each generated texture, by texture id.
        public readonly Dictionary<int, string> Texts = [];

        /// <summary>
        /// This only measures the text and takes a new id, where the game draws the text into the
        /// texture. The size adds the stroke on both sides, so an advance of 40.2 with stroke 1
        /// gives a width of 43.
        /// </summary>
        public LoadedTexture GenTextTexture(string text, CairoFont font)
        {
            var extents = font.GetTextExtents(text);
            var id = capi.Gui.LoadCairoTexture(null, true);
            Texts[id] = text;
            return new LoadedTexture(capi, id, (int)Math.Ceiling(extents.XAdvance + 2 * font.StrokeWidth),
                (int)Math.Ceiling(font.GetFontExtents().Height + 2 * font.StrokeWidth));
        }
    }

    public class GuiAPI(ICoreClientAPI capi)
    {
        public readonly List<GuiDialog> LoadedGuis = [];
        public readonly List<GuiDialog> OpenedGuis = [];
        /// <summary>
        /// Fixed at 1920 by 1080 here, where the game follows the window.
        /// </summary>
        public ElementBounds WindowBounds = ElementBounds.Fixed(0, 0, 1920, 1080);
        public readonly TextTextureUtil TextTexture = new(capi);
        private int textureId;

        /// <summary>
        /// The surface is ignored and ids count up from 1, whereas the game uploads the surface
        /// into a texture.
        /// </summary>
        public int LoadCairoTexture(ImageSurface surface, bool linearMag) => ++textureId;
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(capi, bounds, dialogName);
    }

    public record RenderCall(string Method, int TextureId, double X, double Y, double Width, double Height, float Z, Vec4f Color = null);

    public class MeshData { }
    public class MeshRef : IDisposable { public void Dispose() { } }
    public static class QuadMeshUtil { public static MeshData GetQuad() => new(); }
    public enum EnumShaderProgram { Gui }
    public enum EnumBlendMode { Standard, PremultipliedAlpha }

    public class ShaderProgram
    {
        public int Texture;
        public float[] ModelView = new Matrixf().Values;
        /// <summary>
        /// Uniforms are dropped here, unlike in the game, which passes them to the shader. Only the
        /// model-view matrix and the bound texture are kept, so that RenderMesh can record them.
        /// </summary>
        public void Uniform(string name, Vec4f value) { }
        public void Uniform(string name, int value) { }
        public void Uniform(string name, float value) { }
        public void UniformMatrix(string name, float[] matrix) { if (name == "modelViewMatrix") ModelView = matrix; }
        public void BindTexture2D(string name, int textureId, int unit) => Texture = textureId;
    }

    /// Records each draw call of the frame.
    public class RenderAPI
    {
        public readonly List<RenderCall> Calls = [];
        public readonly ShaderProgram Gui = new();
        public float[] CurrentProjectionMatrix { get; } = new Matrixf().Values;
        public float[] CurrentModelviewMatrix { get; } = new Matrixf().Values;

        public MeshRef UploadMesh(MeshData data) => new();
        public void GlToggleBlend(bool blend, EnumBlendMode mode = EnumBlendMode.Standard) { }
        public ShaderProgram GetEngineShader(EnumShaderProgram program) => Gui;

        public void RenderTexture(int textureid, double x, double y, double width, double height, float z = 50, Vec4f color = null) =>
            Calls.Add(new("Texture", textureid, x, y, width, height, z, color));

        public void Render2DTexturePremultipliedAlpha(int textureid, double x, double y, double width, double height, float z = 50) =>
            Calls.Add(new("Texture", textureid, x, y, width, height, z));

        /// <summary>
        /// The colour is not recorded, so a rectangle's colour cannot be checked, while the game
        /// fills the rectangle with it.
        /// </summary>
        public void RenderRectangle(float x, float y, float z, float width, float height, int color) =>
            Calls.Add(new("Rectangle", 0, x, y, width, height, z));

        /// A quad mesh drawn with the bound texture, placed by the model-view matrix.
        public void RenderMesh(MeshRef mesh) =>
            Calls.Add(new("Mesh", Gui.Texture, Gui.ModelView[12], Gui.ModelView[13], 2 * Gui.ModelView[0], 2 * Gui.ModelView[5], Gui.ModelView[14]));
    }

    public static class GuiStyle
    {
        public const string StandardFontName = "sans-serif";
        public const string DecorativeFontName = "serif";
        public const double ElementToDialogPadding = 20;
        public const double DialogToScreenPadding = 10;
        public const double TitleBarHeight = 31;
        public static double[] ErrorTextColor = [1, 0.4, 0.4, 1];
        public static double[] DialogDefaultTextColor = [0.9, 0.9, 0.9, 1];
    }

    public class CairoFont : IDisposable
    {
        public double UnscaledFontsize = 16;
        public string Fontname = GuiStyle.StandardFontName;
        public FontWeight FontWeight = FontWeight.Normal;
        public double[] Color = [1, 1, 1, 1];
        public double[] StrokeColor;
        public double StrokeWidth;
        public double LineHeightMultiplier = 1;

        public static CairoFont WhiteSmallText() => new();
        public static CairoFont WhiteSmallishText() => new() { UnscaledFontsize = 18 };
        public static CairoFont WhiteDetailText() => new() { UnscaledFontsize = 14 };
        public static CairoFont TextInput() => new();
        public static CairoFont SmallButtonText() => new() { UnscaledFontsize = 14, FontWeight = FontWeight.Bold };

        public CairoFont WithFont(string fontname) { Fontname = fontname; return this; }
        public CairoFont WithWeight(FontWeight weight) { FontWeight = weight; return this; }
        public CairoFont WithColor(double[] color) { Color = color; return this; }
        public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
        public CairoFont WithLineHeightMultiplier(double multiplier) { LineHeightMultiplier = multiplier; return this; }
        public CairoFont WithStroke(double[] color, double width) { StrokeColor = color; StrokeWidth = width; return this; }
        public CairoFont Clone() => (CairoFont)MemberwiseClone();

        private T measure<T>(Func<Context, T> read)
        {
            using var surface = new ImageSurface(Format.Argb32, 1, 1);
            using var ctx = new Context(surface);
            ctx.SelectFontFace(Fontname, FontSlant.Normal, FontWeight);
            ctx.SetFontSize(GuiElement.scaled(UnscaledFontsize));
            return read(ctx);
        }

        public TextExtents GetTextExtents(string text) => measure(ctx => ctx.TextExtents(text));
        public FontExtents GetFontExtents() => measure(ctx => ctx.FontExtents);
        public void Dispose() { }
    }

    public class TextDrawUtil
    {
        /// Lines wrap at the box width; each takes the font's height.
        public double GetMultilineTextHeight(CairoFont font, string text, double boxWidth) =>
            text.Split('\n').Sum(line => Math.Max(1, Math.Ceiling(font.GetTextExtents(line).XAdvance / boxWidth)))
            * font.GetFontExtents().Height * font.LineHeightMultiplier;
    }
}
