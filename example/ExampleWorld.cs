// A small world for the example and the tests: a nation with a capital, two towns, a group, a
// few claimed chunks and the player's overview, seeded through the claims server stand-in.
using AegisClaims;
using AegisClaims.Server;
using Vintagestory;

public static class ExampleWorld
{
    public const int ChunkSize = 32;

    /// Starts the game with the mod and the claims server stand-in, with the world seeded.
    public static StandInGame Start()
    {
        // Both assemblies go to the game so that its server loader can hand back ClaimsServer
        // below, next to the mod's own ClaimsSystem.
        var game = new StandInGame(typeof(ClaimsSystem).Assembly, typeof(ClaimsServer).Assembly);
        // 6000 is the Replaceable value from which Block.IsReplacableBy lets another block replace
        // this one.
        game.RegisterBlock("game:grass", () => new(), 6000);
        // The returned id keys Catalog.BlockHealth below. With a health of 3, ClaimsServer's
        // damage handler reports the wall broken once the hits add up to 3, for example on the
        // third hit of 1.
        var wall = game.RegisterBlock("game:stonewall", () => new());
        // Its code fits the PlaceableBlocks pattern game:torch-*, which WildcardUtil.Match turns
        // into a regular expression over the path.
        game.RegisterBlock("game:torch-up", () => new());
        // The player starts at block 16, 16, which is the point given for the Aurora capital and
        // for the Dawnhold bastion.
        game.MoveTo(16, 100, 16);
        var server = game.Server.Loader.GetModSystem<ClaimsServer>();
        // Cells, labels and the overview refer to these territory ids. ClaimsServer's paint
        // handler finds a territory by kind and id, and it looks up a Capital paint as the nation
        // n1.
        server.Catalog = new ClaimsCatalog
        {
            Territories =
            [
                new() { Id = "n1", Name = "Aurora", Kind = ClaimKind.Nation, Color = 0x3366cc, Capital = new() { X = 16, Z = 16, Name = "Dawnhold" } },
                new() { Id = "t1", Name = "Dawnhold", Kind = ClaimKind.Town, Color = 0xcc9933, NationId = "n1" },
                new() { Id = "t2", Name = "Riverford", Kind = ClaimKind.Town, Color = 0x33cc66, NationId = "n1" },
            ],
            MaxBrushRadius = 3,
            UseNations = true,
            AllowGroups = true,
            PlaceableBlocks = ["game:torch-*"],
            BlockHealth = { [wall] = 3 },
            Rules = new()
            {
                CanSettle = true, UseBastions = true, WildernessSettlements = true, FirstTier = "Hamlet", FirstTierMembers = 2,
                FirstTierClaims = 4, ClaimsPerMember = 2, OutsiderBuilding = OutsiderBuilding.Interactables, MaxGroups = 2,
            },
        };
        // Each cell is stored under dimension 0 and its own X and Z, so key and cell agree. The
        // four n1 cells match NationChunks 4, and the two IsCapital cells match CapitalChunks 2.
        foreach (var cell in new ClaimCell[]
        {
            new() { X = 0, Z = 0, NationId = "n1", TownId = "t1", IsCapital = true, IsBastion = true },
            new() { X = 1, Z = 0, NationId = "n1", TownId = "t1", IsCapital = true },
            new() { X = 2, Z = 0, NationId = "n1" },
            new() { X = 1, Z = 1, NationId = "n1", TownId = "t2", IsBastion = true },
        })
            server.Cells[(0, cell.X, cell.Z)] = cell;
        // Label spans follow the cells: t1 covers X 0 to 1 on row 0, and t2 covers only cell 1, 1.
        server.Labels =
        [
            new() { Kind = ClaimKind.Town, Id = "t1", X1 = 0, X2 = 1, Z = 0, Z2 = 0 },
            new() { Kind = ClaimKind.Town, Id = "t2", X1 = 1, X2 = 1, Z = 1, Z2 = 1 },
            new() { Kind = ClaimKind.Nation, Id = "n1", X1 = -2, X2 = 4, Z = 0, Z2 = 1, CurveLeft = 1, CurveMiddle = 0.5f, CurveRight = 1 },
        ];
        // The nine Claimants entries share indices with the bits. Entries 4 and 5 name Dawnhold,
        // and 1 << 4 | 1 << 5 gives 16 + 32 = 48 in BuildChunks, while UseChunks has only bit 4.
        server.Location = new ClaimsLocationPacket
        {
            NationId = "n1", TownId = "t1", IsCapital = true, BuildChunks = 1 << 4 | 1 << 5, UseChunks = 1 << 4,
            Claimants = ["", "", "", "", "Dawnhold", "Dawnhold", "", "", ""], FullRules = [0, 0, 0, 0, 0, 0, 0, 0, 0],
        };
        server.Overview = new ClaimsOverview
        {
            NationId = "n1", NationName = "Aurora", NationColor = 0x3366cc, NationPopulation = 5, CapitalName = "Dawnhold",
            CapitalPopulation = 3, TownCount = 2, NationChunks = 4, NationAllowance = 8, Capital = new() { X = 16, Z = 16 }, CapitalChunks = 2,
            Here = new() { Kind = ClaimsHereKind.Capital, NationName = "Aurora", Name = "Dawnhold" },
            Access = "denied", NationUnclaimBlocker = "capital-chunk", NationPermissions = NationPermissions.Manage | NationPermissions.Describe,
            Spawn = new() { Kind = ClaimsSpawnKind.Town, Name = "Dawnhold" },
            Towns = [new() { GroupId = 1, TownId = "t1", Name = "Dawnhold", Joined = true, Role = SettlementRole.Leader, Population = 3, Acreage = 1, Leader = "Player", Tier = "Hamlet" }],
            Groups = [new() { GroupId = 3, Name = "Wanderers", Role = SettlementRole.Leader, Population = 1 }],
        };
        // Directory lists both towns for the search view, while the overview lists only the town
        // the player joined.
        server.Directory =
        [
            server.Overview.Towns[0],
            new() { GroupId = 2, TownId = "t2", Name = "Riverford", Population = 2, Leader = "Ada", Tier = "Hamlet" },
        ];
        // Allowances agree with ClaimsPerMember 2: Dawnhold's 3 members give 6, and Wanderers' 1
        // member gives 2. With group ids 1 to 3 taken, the next group made by an action gets the
        // maximum plus one, which is 4.
        server.Settlements =
        [
            new() { GroupId = 1, TownId = "t1", Name = "Dawnhold", Color = 0xcc9933, Founder = "Player", Leader = "Player", Population = 3,
                Allowance = 6, Used = 2, Tier = "Hamlet", ClaimBlocker = "no-allowance", ViewerRole = SettlementRole.Leader, Bastion = new() { X = 16, Z = 16 },
                Permissions = SettlementPermissions.Manage | SettlementPermissions.Lead | SettlementPermissions.Leave,
                Members = [new() { Uid = "player-uid", Name = "Player", Role = SettlementRole.Leader, Online = true, Eligible = true },
                    new() { Uid = "ada", Name = "Ada", Role = SettlementRole.Member, Eligible = true }] },
            new() { GroupId = 2, TownId = "t2", Name = "Riverford", Leader = "Ada", Population = 2, Tier = "Hamlet" },
            new() { GroupId = 3, Name = "Wanderers", GroupName = "Wanderers", Leader = "Player", Population = 1, MinMembers = 2,
                ClaimsPerMember = 2, Allowance = 2, Tier = "Hamlet", ViewerRole = SettlementRole.Leader,
                Permissions = SettlementPermissions.Found | SettlementPermissions.Manage | SettlementPermissions.Leave,
                Members = [new() { Uid = "player-uid", Name = "Player", Role = SettlementRole.Leader, Eligible = true }] },
        ];
        // When the server answers the view that falls to its default case, it filters these by a
        // case-insensitive name search.
        server.Candidates = [new() { Uid = "bram", Name = "Bram", Online = true }, new() { Uid = "cora", Name = "Cora" }];
        return game;
    }
}
