// The game's part: a one-player world with the mod loaded. The player joins, presses L and the
// screen shows the claims window.
using AegisClaims;
using Vintagestory;
using Vintagestory.API.Client;

using var game = new StandInGame(typeof(ClaimsSystem).Assembly);
game.Join();
game.Tick();
game.PressKey(GlKeys.L);
game.Tick();
Console.WriteLine(game.Screen());
