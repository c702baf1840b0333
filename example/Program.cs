// The game's part: a one-player world with the mod and the claims server stand-in loaded. The
// player joins, presses L and the screen shows the claims window.
using Vintagestory.API.Client;

using var game = ExampleWorld.Start();
game.Join();
game.Tick(250);
game.PressKey(GlKeys.L);
game.Tick();
Console.WriteLine(game.Screen());
