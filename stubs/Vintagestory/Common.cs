// A stand-in for the game Vintage Story: the common part of its modding API (blocks, behaviours,
// mod systems, worlds, players), written from the mod's calls only.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumWorldAccessResponse { Granted, DeniedByMod, LandClaimed }
    [Flags] public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2 }
    public enum EnumBlastType { RockBlast, OreBlast, EntityBlast }
    public enum EnumMouseButton { Left, Middle, Right, None }

    public delegate bool ActionConsumable();
    public delegate bool ActionConsumable<T>(T value);

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IModLoader ModLoader { get; }
        IWorldAccessor World { get; }
        void RegisterBlockBehaviorClass(string className, Type behaviorType);
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        IBlockAccessor BlockAccessor { get; }
        long ElapsedMilliseconds { get; }
        ITreeAttribute Config { get; }
        EntityPos DefaultSpawnPosition { get; }
        Block GetBlock(int blockId);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        /// Sets the block and tells the one it replaces that it was removed.
        void SetBlock(int blockId, BlockPos pos);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack { get; set; }
    }

    public class ItemStack
    {
        public ItemStack(Block block) => Block = block;
        public Block Block { get; }
    }

    public class BlockSelection
    {
        public BlockPos Position { get; set; }
        public BlockSelection Clone() => new() { Position = Position.Copy() };
    }

    public class AssetLocation
    {
        public string Domain { get; }
        public string Path { get; }

        public AssetLocation(string code)
        {
            var colon = code.IndexOf(':');
            Domain = colon < 0 ? "game" : code[..colon];
            Path = code[(colon + 1)..];
        }

        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public class CollectibleBehavior
    {
        public CollectibleBehavior(Block collObj) => this.collObj = collObj;
        protected Block collObj;
        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnLoaded(ICoreAPI api) { }
    }

    public class BlockBehavior : CollectibleBehavior
    {
        public Block block;
        public BlockBehavior(Block block) : base(block) => this.block = block;
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }
        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, ref EnumHandling handling) { }
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
    }

    public class Block
    {
        public int Id;
        public AssetLocation Code;
        public string EntityClass;
        /// 6000 and more: a block that a placement replaces (air, grass).
        public int Replaceable;
        public float Resistance = 1;
        public BlockBehavior[] BlockBehaviors = [];
        public CollectibleBehavior[] CollectibleBehaviors = [];

        public T GetBehavior<T>() where T : class =>
            BlockBehaviors.OfType<T>().FirstOrDefault() ?? CollectibleBehaviors.OfType<T>().FirstOrDefault();

        public T GetInterface<T>(IWorldAccessor world, BlockPos pos) where T : class =>
            this as T ?? GetBehavior<T>();

        /// <summary>
        /// Always null here, while the game returns the block entity at the position if it is of
        /// that type.
        /// </summary>
        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => null;

        public bool IsReplacableBy(Block block) => Replaceable >= 6000 && block.Replaceable < Replaceable;

        /// One tick of breaking: returns the resistance left.
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, float remainingResistance, float dt) =>
            remainingResistance - dt;

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var handling = EnumHandling.PassThrough;
            var used = false;
            foreach (var behavior in BlockBehaviors)
            {
                used |= behavior.OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            return used;
        }

        /// Runs each behaviour; unless one prevents it, the block is removed.
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in BlockBehaviors)
            {
                behavior.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
            // Breaking here only sets block id 0 at the position, while the game also drops the
            // block's items.
            if (handling != EnumHandling.PreventDefault) world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in BlockBehaviors) behavior.OnBlockRemoved(world, pos, ref handling);
        }

        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos pos)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in BlockBehaviors) behavior.OnBlockPlaced(world, pos, ref handling);
        }

        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in BlockBehaviors)
            {
                behavior.OnBlockExploded(world, pos, explosionCenter, blastType, ref handling);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            // The exploded block is removed without drops, where the game can drop items.
            if (handling == EnumHandling.PassThrough) world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) =>
            string.Concat(BlockBehaviors.Select(behavior => behavior.GetPlacedBlockInfo(world, pos, forPlayer)));
    }

    public class BlockMultiblock : Block
    {
        /// The offset from this part to the main block.
        public Vec3i OffsetInv = new(0, 0, 0);
    }

    public class BlockEntity
    {
        public BlockPos Pos;
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
    }

    public class Entity
    {
        public EntityPos Pos { get; } = new();
    }

    public class EntityPlayer : Entity { }
}

namespace Vintagestory.API.MathTools
{
    [ProtoContract]
    public class BlockPos
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public int dimension;

        public BlockPos() { }
        public BlockPos(int x, int y, int z, int dim = 0) { X = x; Y = y; Z = z; dimension = dim; }

        public BlockPos Copy() => new(X, Y, Z, dimension);
        public BlockPos AddCopy(Vec3i offset) => new(X + offset.X, Y + offset.Y, Z + offset.Z, dimension);
        public override bool Equals(object obj) =>
            obj is BlockPos other && other.X == X && other.Y == Y && other.Z == Z && other.dimension == dimension;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3i(int x, int y, int z)
    {
        public int X = x, Y = y, Z = z;
    }

    public class Vec2f
    {
        public float X, Y;
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
    }

    public class Vec4f(float r, float g, float b, float a)
    {
        public float R = r, G = g, B = b, A = a;
    }

    public class Cuboidd
    {
        public double X1, Z1, X2, Z2;
        public double Width => X2 - X1;
        public double Length => Z2 - Z1;
    }

    /// A 4x4 column-major matrix.
    public class Matrixf
    {
        public float[] Values = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];

        public Matrixf Set(float[] values) { Values = (float[])values.Clone(); return this; }

        private Matrixf mul(float[] right)
        {
            var result = new float[16];
            for (var column = 0; column < 4; column++)
                for (var row = 0; row < 4; row++)
                    for (var k = 0; k < 4; k++)
                        result[column * 4 + row] += Values[k * 4 + row] * right[column * 4 + k];
            Values = result;
            return this;
        }

        public Matrixf Translate(float x, float y, float z) => mul([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1]);
        public Matrixf Scale(float x, float y, float z) => mul([x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1]);
        public Matrixf RotateZ(float radians)
        {
            float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
            return mul([cos, sin, 0, 0, -sin, cos, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);
        }
    }

    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;
    }
}

namespace Vintagestory.API.Datastructures
{
    public class JsonObject(JToken token)
    {
        public JToken Token => token;
        public bool Exists => token != null && token.Type != JTokenType.Null;
        public JsonObject this[string key] => new(token is JObject obj ? obj[key] : null);
        public int AsInt(int defaultValue = 0) => Exists ? token.Value<int>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists ? token.Value<bool>() : defaultValue;
    }

    public interface ITreeAttribute
    {
        bool GetBool(string key, bool defaultValue = false);
    }

    public class TreeAttribute : Dictionary<string, object>, ITreeAttribute
    {
        public bool GetBool(string key, bool defaultValue = false) =>
            TryGetValue(key, out var value) && value is bool flag ? flag : defaultValue;
    }
}

namespace Vintagestory.API.Util
{
    /// <summary>
    /// Match takes only * as a wildcard, while the game also reads a pattern beginning with @ as a
    /// regular expression.
    /// </summary>
    public static class WildcardUtil
    {
        /// Matches a code against a pattern in which * stands for any run of characters.
        public static bool Match(AssetLocation pattern, AssetLocation code) =>
            pattern.Domain == code.Domain && Regex.IsMatch(code.Path,
                "^" + string.Join(".*", pattern.Path.Split('*').Select(Regex.Escape)) + "$");
    }
}

namespace Vintagestory.API.Config
{
    public static class RuntimeEnv
    {
        public static float GUIScale = 1;
    }

    /// Texts by "domain:key"; a key without a domain belongs to the game.
    public static class Lang
    {
        /// <summary>
        /// Only these three texts are built in, and the rest come from Load, while the game loads
        /// its own language files itself.
        /// </summary>
        private static readonly Dictionary<string, string> texts = new()
        {
            ["game:tutorialstep-numbered"] = "{0}. {1}",
            ["game:Yes"] = "Yes",
            ["game:No"] = "No",
        };

        /// Loads assets/&lt;domain&gt;/lang/en.json below the folder; keys without a domain take the file's.
        public static void Load(string folder)
        {
            var assets = System.IO.Path.Combine(folder, "assets");
            if (!Directory.Exists(assets)) return;
            foreach (var domain in Directory.GetDirectories(assets))
            {
                var file = System.IO.Path.Combine(domain, "lang", "en.json");
                if (!File.Exists(file)) continue;
                foreach (var (key, value) in JObject.Parse(File.ReadAllText(file)))
                    texts[key.Contains(':') ? key : System.IO.Path.GetFileName(domain) + ":" + key] = (string)value;
            }
        }

        public static string Get(string key, params object[] args) =>
            texts.TryGetValue(key.Contains(':') ? key : "game:" + key, out var text) ? args.Length == 0 ? text : string.Format(text, args) : key;
    }
}
