using AegisClaims.Server;
using Vintagestory;
using Vintagestory.API.Client;

namespace AegisClaims.Tests;

/// The example world, seeded further by a test, with the player joined.
public static class TestWorld
{
    public static StandInGame Start(Action<ClaimsServer> seed = null)
    {
        var game = ExampleWorld.Start();
        seed?.Invoke(game.ClaimsServer());
        game.Join();
        return game;
    }

    /// The example world with the claims window open.
    public static StandInGame Open(Action<ClaimsServer> seed = null)
    {
        var game = Start(seed);
        game.PressKey(GlKeys.L);
        return game;
    }

    public static ClaimsServer ClaimsServer(this StandInGame game) => game.Server.Loader.GetModSystem<ClaimsServer>();
    public static ClaimsSystem Claims(this StandInGame game) => game.Client.Loader.GetModSystem<ClaimsSystem>();
    public static List<ClaimsUiAction> Actions(this StandInGame game) => game.ClaimsServer().Actions;
}
