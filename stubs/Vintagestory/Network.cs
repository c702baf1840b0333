// A stand-in for the game Vintage Story: the server API and both sides' network channels. A packet
// is serialised with protobuf-net and carries its type's index in the sender's registration list,
// so both sides must register their message types in the same order.
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.API.Server
{
    public interface IServerPlayer : IPlayer { }

    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI
    {
        IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface IServerEventAPI
    {
        event PlayerDelegate PlayerJoin;
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IServerNetworkAPI Network { get; }
        IServerEventAPI Event { get; }
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel
    {
        bool Connected { get; }
        IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI
    {
        IClientNetworkChannel RegisterChannel(string channelName);
    }
}

namespace Vintagestory
{
    using Vintagestory.API.Client;

    /// One side's end of a named channel.
    public class NetworkChannel(StandInGame game, EnumAppSide side, string name) : IClientNetworkChannel, IServerNetworkChannel
    {
        public readonly List<Type> Types = [];
        private readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = [];

        public bool Connected => game.Channel(side == EnumAppSide.Client ? EnumAppSide.Server : EnumAppSide.Client, name) != null;

        private NetworkChannel register<T>() { Types.Add(typeof(T)); return this; }
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => register<T>();
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => register<T>();

        IClientNetworkChannel IClientNetworkChannel.SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (_, packet) => handler((T)packet);
            return this;
        }

        IServerNetworkChannel IServerNetworkChannel.SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (player, packet) => handler(player, (T)packet);
            return this;
        }

        private void send<T>(T message)
        {
            var index = Types.IndexOf(typeof(T));
            if (index < 0) throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {name}");
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            game.Post(side == EnumAppSide.Client ? EnumAppSide.Server : EnumAppSide.Client, name, index, stream.ToArray(), message);
        }

        public void SendPacket<T>(T message) => send(message);
        /// <summary>
        /// The players argument is ignored here, so the packet always goes to the client side;
        /// Vintage Story's server channel sends it only to the players given.
        /// </summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players) => send(message);

        /// Reads a packet with the type at that index of this side's list and hands it on.
        public void Receive(int index, byte[] data, IServerPlayer from)
        {
            var type = Types[index];
            var packet = Serializer.NonGeneric.Deserialize(type, new MemoryStream(data));
            if (handlers.TryGetValue(type, out var handler)) handler(from, packet);
        }
    }
}
