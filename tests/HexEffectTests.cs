/*
 * Tests for the effects of single hexes on game values: equipment cooldown, lunar item grants,
 * shop prices, teleporter charge, luck, and tonic afflictions in the inventory display. Holder
 * makes a player with stacks of a named WeightedHex item, optionally disconnected, so tests can
 * check that only connected players count. Lunars counts how many items from the run's lunar drop
 * list an inventory holds, which measures what Eclipse granted. Teleporter builds a holdout zone
 * on an object that also carries a TeleporterInteraction, so the zone acts as the teleporter's.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[Collection("plugin")]
public class HexEffectTests
{
    /// <summary>
    /// A connected player holding the given stacks of the custom Hex WeightedHex{hex}.
    /// </summary>
    internal static CharacterMaster Holder(string hex, int stacks, bool connected = true)
    {
        CharacterMaster master = Game.NewPlayer();
        master.GetComponent<PlayerCharacterMasterController>().isConnected = connected;
        master.inventory.GiveItemPermanent(Game.Item("WeightedHex" + hex), stacks);
        return master;
    }

    static int Lunars(Run run, Inventory inventory) =>
        run.availableLunarItemDropList.Sum(pickup => inventory.GetItemCountPermanent(pickup.itemIndex));

    static HoldoutZoneController Teleporter()
    {
        GameObject teleporter = new GameObject("Teleporter");
        HoldoutZoneController holdout = teleporter.AddComponent<HoldoutZoneController>();
        teleporter.AddComponent<TeleporterInteraction>();
        return holdout;
    }

    [Fact]
    public void CreepMultipliesTheEquipmentCooldownScale()
    {
        Game.NewRun();
        // Two stacks give a scale of 3, while a player without the hex keeps 1.
        Assert.Equal(3f, Holder("Creep", 2).inventory.CalculateEquipmentCooldownScale());
        Assert.Equal(1f, Game.NewPlayer().inventory.CalculateEquipmentCooldownScale());
    }

    [Fact]
    public void EclipseGivesALunarItemPerStackGained()
    {
        Run run = Game.NewRun();
        Inventory inventory = Holder("Eclipse", 2).inventory;
        // One lunar item for each of the two stacks gained.
        Assert.Equal(2, Lunars(run, inventory));
    }

    [Fact]
    public void EclipseGrantsOnlyNewStacksOfPlayersOnTheServer()
    {
        Run run = Game.NewRun();
        ItemIndex eclipse = Game.Item("WeightedHexEclipse");
        Inventory inventory = Holder("Eclipse", 1).inventory;
        // A later inventory change with no new stack grants nothing more.
        inventory.HandleInventoryChanged();
        Assert.Equal(1, Lunars(run, inventory));
        // A stack lost and regained counts as gained again.
        inventory.RemoveItemPermanent(eclipse, 1);
        inventory.GiveItemPermanent(eclipse, 1);
        Assert.Equal(2, Lunars(run, inventory));

        Inventory monster = new GameObject("Monster").AddComponent<Inventory>();
        monster.GiveItemPermanent(eclipse, 1);
        // An inventory not owned by a player gets no lunar item.
        Assert.Equal(0, Lunars(run, monster));

        // A stack gained while the server is inactive grants nothing, so the count stays at 2.
        NetworkServer.active = false;
        inventory.GiveItemPermanent(eclipse, 1);
        NetworkServer.active = true;
        Assert.Equal(2, Lunars(run, inventory));
    }

    [Fact]
    public void InflationRaisesPricesByAQuarterATeamStack()
    {
        Game.NewRun();
        Holder("Inflation", 2);
        // Two stacks across the team: 100 + 100 × 2 / 4 = 150.
        Assert.Equal(150, TeamManager.AdjustCostForLongstandingSolitude(100));
    }

    [Fact]
    public void InflationCountsConnectedPlayersRoundsUpAndLeavesFreePricesAlone()
    {
        Game.NewRun();
        Holder("Inflation", 1);
        // The disconnected player's five stacks don't count.
        Holder("Inflation", 5, connected: false);
        // 25 + ceil(25 / 4).
        Assert.Equal(32, TeamManager.AdjustCostForLongstandingSolitude(25));
        // Zero and negative costs come back unchanged.
        Assert.Equal(0, TeamManager.AdjustCostForLongstandingSolitude(0));
        Assert.Equal(-8, TeamManager.AdjustCostForLongstandingSolitude(-8));
    }

    [Fact]
    public void ImpatienceSlowsTheTeleporterCharge()
    {
        Game.NewRun();
        Holder("Impatience", 1);
        Holder("Impatience", 1);
        // Two players with one stack each together halve the rate.
        Assert.Equal(0.5f, Teleporter().CalculateChargeRate(1f), 5);
    }

    [Fact]
    public void ImpatienceKeepsAOnePercentFloorAndLeavesNonPositiveRates()
    {
        Game.NewRun();
        Holder("Impatience", 6);
        HoldoutZoneController holdout = Teleporter();
        // Six stacks would push the rate below the floor, so it clamps to 1% of 2.
        Assert.Equal(0.02f, holdout.CalculateChargeRate(2f), 5);
        // A negative rate passes through unchanged.
        Assert.Equal(-1f, holdout.CalculateChargeRate(-1f));
    }

    [Fact]
    public void MisfireLowersLuckPerStack()
    {
        Game.NewRun();
        CharacterMaster master = Holder("Misfire", 2);
        master.luck = 1f;
        // Each of the two stacks takes 1 off the luck of 1 that was set.
        Assert.Equal(-1f, master.luck);
    }

    [Fact]
    public void WithdrawalAddsThreeTonicAfflictionsAStack()
    {
        Game.NewRun();
        Inventory inventory = Holder("Withdrawal", 2).inventory;
        // Three afflictions per stack gives 2 × 3 = 6, counted as effective items but not
        // permanent ones.
        Assert.Equal(6, inventory.GetItemCountEffective(RoR2Content.Items.TonicAffliction.itemIndex));
        Assert.Equal(0, inventory.GetItemCountPermanent(RoR2Content.Items.TonicAffliction.itemIndex));
    }

    [Fact]
    public void WithdrawalShowsTheAfflictionsOnceInTheInventoryDisplay()
    {
        Game.NewRun();
        ItemIndex tonic = RoR2Content.Items.TonicAffliction.itemIndex;
        Inventory inventory = Holder("Withdrawal", 1).inventory;
        ItemInventoryDisplay display = new GameObject("Display").AddComponent<ItemInventoryDisplay>();
        display.inventory = inventory;
        display.OnInventoryChanged();
        // One stack's three afflictions appear as a single entry.
        Assert.Equal(3, display.itemStacks[(int)tonic]);
        Assert.Equal(1, display.itemOrder.Take(display.itemOrderCount).Count(item => item == tonic));

        // A held tonic is already listed: its count grows, the entry is not repeated.
        inventory.GiveItemPermanent(tonic, 1);
        display.OnInventoryChanged();
        Assert.Equal(4, display.itemStacks[(int)tonic]);
        Assert.Equal(1, display.itemOrder.Take(display.itemOrderCount).Count(item => item == tonic));

        display.enabled = false;
        display.OnInventoryChanged();
        // A disabled display shows only the held tonic, without the added afflictions.
        Assert.Equal(1, display.itemStacks[(int)tonic]);
    }
}
