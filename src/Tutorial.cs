/*
 * Builds the claims guided tutorial from the current server rules and world config, then tracks
 * each step's completion on the client. initTutorialSteps chooses which steps exist and their
 * order. Each ClaimsTutorialStep is checked in DoCheckPlayerInventory through a delegate that
 * reads claims.Overview, so progress follows the latest overview data. Steps share the tutorial's
 * own steps list, and a step can complete only while it is the first incomplete one, which forces
 * the order. Completion is saved per step code as a done flag in JSON, and Refresh rebuilds the
 * list and calls Load again.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace AegisClaims;

public class ClaimsTutorial(ICoreClientAPI api, ClaimsSystem claims) : TutorialBase(api, "tutorial-aegisclaims")
{
    /// <summary>
    /// Keeping the system lets Rules, Overview and the feature flags be read fresh on every rebuild
    /// and every check.
    /// </summary>
    private readonly ClaimsSystem claims = claims;
    public const string Code = "aegisclaims";
    public const string LinkProtocol = "aegisclaimstutorial";

    /// <summary>
    /// An empty list means the steps were never built, so nothing happens. Otherwise the steps are
    /// cleared and recreated, the new objects start with done false, and Load runs again on the
    /// fresh list.
    /// </summary>
    public void Refresh()
    {
        if (steps.Count == 0) return;
        initTutorialSteps();
        Load();
    }

    /// <summary>
    /// Sets Skipped only on the first incomplete step, and only when that step is a
    /// ClaimsTutorialStep, so Press steps are left alone. The step becomes done at its next
    /// DoCheckPlayerInventory call, not here.
    /// </summary>
    public void SkipCurrent()
    {
        if (steps.FirstOrDefault(step => !step.Complete) is ClaimsTutorialStep step) step.Skipped = true;
    }

    protected override void initTutorialSteps()
    {
        steps.Clear();
        ClaimsRules rules = claims.Rules;
        ITreeAttribute world = capi.World.Config;
        // This order is the order players must follow: open, settlements, then map, groups and
        // settlement steps only when enabled, and finish last. When HideUndiscovered is off, the
        // hidden sentence is passed as an empty string argument.
        List<TutorialStepBase> added = [
            TutorialStepBase.Press(capi, "open", claims.UseNations ? "aegisclaims:tutorial-open-nation" : "aegisclaims:tutorial-open", ClaimsSystem.HotkeyCode),
            action("settlements", "tutorial-settlements",
                () => claims.IsShowingTab(GuiDialogClaims.TabTowns),
                text(claims.UseNations ? "tutorial-scope-nation" : "tutorial-scope-server"),
                rules.HideUndiscovered ? text("tutorial-hidden") : "")
        ];
        // allowMap and allowCoordinateHud default to true when the world config lacks them. The
        // coordinate wording is chosen only when both are on.
        if (world.GetBool("allowMap", true))
            added.Add(TutorialStepBase.Press(capi, "map",
                world.GetBool("allowCoordinateHud", true) ? "aegisclaims:tutorial-map-coordinates" : "aegisclaims:tutorial-map",
                "worldmapdialog"));
        if (claims.AllowGroups) added.Add(action("groups", "tutorial-groups", () => claims.IsShowingTab(GuiDialogClaims.TabGroups), rules.MaxGroups));
        if (rules.CanSettle) addSettlementSteps(added, rules);
        // The finish check always returns false, so this step ends only through SkipCurrent or
        // Skip. Its argument is the tips joined with spaces, which is an empty string when no tip
        // applies.
        added.Add(action("finish", "tutorial-finish", () => false, string.Join(" ", getTips(rules))));
        addSteps(added.ToArray());
    }

    private void addSettlementSteps(List<TutorialStepBase> added, ClaimsRules rules)
    {
        added.Add(action("start", "tutorial-start", hasGroup));
        // Recruit is added only when more than one member is needed; with FirstTierMembers 1, the
        // founder alone already meets it.
        if (rules.FirstTierMembers > 1) added.Add(action("recruit", "tutorial-recruit",
            () => hasMembers(rules.FirstTierMembers), rules.FirstTierMembers, rules.FirstTier));
        // With wilderness settlements off the key is tutorial-place-nation. With them on, it is
        // tutorial-place-either when nations are used and tutorial-place-wild otherwise.
        string location = !rules.WildernessSettlements ? "tutorial-place-nation" :
            claims.UseNations ? "tutorial-place-either" : "tutorial-place-wild";
        added.Add(action("found", rules.UseBastions ? "tutorial-found" : "tutorial-found-plain",
            isInSettlement, text(location), text("bastion-rule")));
        // A first tier of one claim needs no separate claiming step, so the list ends after found.
        if (rules.FirstTierClaims <= 1) return;
        string allowance = rules.ClaimsPerMember > 0 ?
            text("tutorial-allowance", rules.ClaimsPerMember, rules.FirstTierClaims, rules.FirstTier) :
            text("tutorial-allowance-playtime", rules.FirstTierClaims, rules.FirstTier);
        // The key is built from the lowercased OutsiderBuilding enum name, so every enum value
        // needs a matching acreage-build- language entry.
        string outsiders = text("acreage-build-" + rules.OutsiderBuilding.ToString().ToLowerInvariant());
        added.Add(action("claim", rules.UseBastions ? "tutorial-claim" : "tutorial-claim-plain", hasLand,
            allowance, text("acreage-rule", outsiders,
            text(rules.ProtectTownUse ? "acreage-use-protected" : "acreage-use-open"))));
    }

    private static List<string> getTips(ClaimsRules rules)
    {
        List<string> tips = [];
        if (!rules.WildernessBuilding) tips.Add(text("tutorial-tip-wilderness"));
        if (rules.Discoveries) tips.Add(text("tutorial-tip-discoveries"));
        // The nation tip uses the population threshold when NationPopulation is above zero, and
        // falls back to the tier otherwise.
        if (rules.CanSettle && rules.GrownNations) tips.Add(rules.NationPopulation > 0 ?
            text("tutorial-tip-nation-population", rules.NationPopulation) :
            text("tutorial-tip-nation-tier", rules.NationTier));
        return tips;
    }

    /// <summary>
    /// Comparing with true turns a null Overview into false, so no step completes before the first
    /// overview arrives.
    /// </summary>
    private bool isInSettlement() => claims.Overview?.Towns.Any(row => row.Joined) == true;

    /// <summary>
    /// Also returns true once the player is in a settlement, so the start step still passes if the
    /// group no longer shows as a Prepared row.
    /// </summary>
    private bool hasGroup()
    {
        if (isInSettlement()) return true;
        ClaimsOverview? overview = claims.Overview;
        return overview?.Groups.Any(row => row.Prepared) == true;
    }

    /// <summary>
    /// For example, with needed 3 a Prepared group of Population 3 passes and one of 2 does not.
    /// </summary>
    private bool hasMembers(int needed)
    {
        if (isInSettlement()) return true;
        ClaimsOverview? overview = claims.Overview;
        return overview?.Groups.Any(row => row.Prepared && row.Population >= needed) == true;
    }

    private bool hasLand() => claims.Overview?.Towns.Any(row => row.Joined && row.Acreage > 0) == true;

    /// <summary>
    /// Adds the aegisclaims domain to the lang key. The args are stored and only formatted when the
    /// step text is drawn.
    /// </summary>
    private ClaimsTutorialStep action(string code, string key, System.Func<bool> isDone, params object[] args)
        => new(capi, steps, code, "aegisclaims:" + key, isDone, args);

    private static string text(string key, params object[] args) => Lang.Get("aegisclaims:" + key, args);
}

// One guided action.
public class ClaimsTutorialStep : TutorialStepBase
{
    private readonly ICoreClientAPI capi;
    /// <summary>
    /// The tutorial's own steps list, shared by reference, is used to find the first incomplete
    /// step.
    /// </summary>
    private readonly List<TutorialStepBase> steps;
    private readonly System.Func<bool> isDone;
    private readonly object[] args;
    /// <summary>
    /// Only this flag decides Complete. Skipped just lets the next check set it.
    /// </summary>
    private bool done;

    public ClaimsTutorialStep(ICoreClientAPI capi, List<TutorialStepBase> steps, string code,
        string text, System.Func<bool> isDone, object[] args)
    {
        this.capi = capi;
        this.steps = steps;
        this.code = code;
        this.text = text;
        this.isDone = isDone;
        this.args = args;
    }

    public bool Skipped { get; set; }
    public override bool Complete => done;

    /// <summary>
    /// Shows the step number as index plus one, with the step text formatted from its stored args
    /// and turned into rich text.
    /// </summary>
    public override RichTextComponentBase[] GetText(CairoFont font)
        => VtmlUtil.Richtextify(capi, Lang.Get("tutorialstep-numbered",
            index + 1, Lang.Get(text, args)), font, null);

    /// <summary>
    /// Returns true only on the call that flips done. steps.First cannot throw here, because when
    /// done is false this step is itself incomplete. A skipped step bypasses isDone, but it still
    /// waits until it is the first incomplete step.
    /// </summary>
    public override bool DoCheckPlayerInventory(IPlayerInventoryManager inventoryManager)
    {
        if (done || steps.First(step => !step.Complete) != this || (!Skipped && !isDone())) return false;
        done = true;
        return true;
    }

    public override void Skip() => done = true;

    /// <summary>
    /// Clears both flags, so a skip made before a restart does not carry over.
    /// </summary>
    public override void Restart() => done = Skipped = false;

    public override void FromJson(JsonObject job)
    {
        // A missing entry reads as false, which matches ToJson writing entries only for done
        // steps.
        done = job[code]["done"].AsBool(false);
    }

    public override void ToJson(JsonObject job)
    {
        // Nothing is written for unfinished steps, or when the token is not a JObject.
        if (done && job.Token is Newtonsoft.Json.Linq.JObject token)
            token[code] = new Newtonsoft.Json.Linq.JObject { ["done"] = true };
    }
}
