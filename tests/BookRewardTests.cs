/*
 * Checks that book pages and the cursed book are kept out of a run along each reward path tested
 * here, while a common item passes through every one of them. Each test starts with Game.NewRun
 * and drives the game types directly. Common is the control in each case, so a blocked book reward
 * can be told apart from a path that does nothing at all.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[Collection("plugin")]
public class BookRewardTests
{
    static PickupIndex Page => PickupCatalog.FindPickupIndex(Game.Item("BookPage"));
    static PickupIndex Book => PickupCatalog.FindPickupIndex(DLC4Content.KeyItems.CursedBook.keyItemIndex);
    static PickupIndex Common => PickupCatalog.FindPickupIndex(Game.Item("CommonA"));

    /// <summary>
    /// Start is not called here, so each test chooses when it runs and under which
    /// NetworkServer.active.
    /// </summary>
    static GenericPickupController Placed(PickupIndex pickup)
    {
        var placed = new GameObject("Pickup").AddComponent<GenericPickupController>();
        placed.pickup = new UniquePickup(pickup);
        return placed;
    }

    static PickupPickerController.Option Option(PickupIndex pickup) => new() { pickup = new UniquePickup(pickup) };

    [Fact]
    public void BookAndPageDropsAndPickupsAreNeverCreated()
    {
        Game.NewRun();
        foreach (PickupIndex pickup in new[] { Page, Book, Common })
            PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), Vector3.zero, Vector3.up);
        // Single fails if a page or book droplet was made as well, or if the common one was not.
        Assert.Equal(Common, Object.FindObjectsOfType<PickupDropletController>().Single().createPickupInfo.pickupIndex);
        var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(Page) };
        Assert.Null(GenericPickupController.CreatePickup(ref info));
        info.pickup = new UniquePickup(Common);
        Assert.NotNull(GenericPickupController.CreatePickup(ref info));
        Assert.Contains("Blocked book or page pickup in test", StartFixture.Output.ToString());
    }

    [Fact]
    public void PlacedBookRewardsAreRemovedAndNeverGranted()
    {
        Game.NewRun();
        Inventory inventory = Game.NewPlayer().inventory;
        CharacterBody body = inventory.GetComponent<CharacterMaster>().GetBody();
        GenericPickupController page = Placed(Page), common = Placed(Common);
        page.Start();
        common.Start();
        // A destroyed Unity object compares false, so the page's Start on the server destroyed its
        // GameObject.
        Assert.False(page.gameObject);
        Assert.True(common.gameObject.activeSelf);
        NetworkServer.active = false;
        GenericPickupController onClient = Placed(Book);
        onClient.Start();
        // On a client the book pickup is only deactivated: its GameObject still exists but is
        // inactive.
        Assert.True(onClient.gameObject && !onClient.gameObject.activeSelf);
        NetworkServer.active = true;
        Placed(Page).AttemptGrant(body);
        var picker = new GameObject("Picker").AddComponent<PickupPickerController>();
        picker.AttemptGrantPickupDirectly(new UniquePickup(Page), inventory);
        // Zero after both the body grant and the picker grant of a page; the common grant below
        // shows the picker does grant.
        Assert.Equal(0, inventory.GetItemCountPermanent(Game.Item("BookPage")));
        picker.AttemptGrantPickupDirectly(new UniquePickup(Common), inventory);
        Assert.Equal(1, inventory.GetItemCountPermanent(Game.Item("CommonA")));
    }

    [Fact]
    public void PickerOptionsLoseBookRewardsAndKeepTheirArrayOtherwise()
    {
        Game.NewRun();
        var picker = new GameObject("Picker").AddComponent<PickupPickerController>();
        picker.SetOptionsServer(new[] { Option(Page), Option(Common), Option(Book) });
        Assert.Equal(new[] { Common }, picker.options.Select(option => option.pickupIndex));
        PickupPickerController.Option[] plain = { Option(Common) };
        picker.SetOptionsServer(plain);
        // With nothing to remove, the very same array is kept, not a copy.
        Assert.Same(plain, picker.options);
    }

    [Fact]
    public void PageSpawnsAreSkippedAndTheBookSlotIsHidden()
    {
        Game.NewRun();
        var progression = new GameObject("Progression").AddComponent<DLC4ProgressionController>();
        progression.RewardAllPlayersPages();
        progression.SpawnPageReward(Vector3.zero, null, null);
        var books = new DLC4BookManagerServer();
        books.InternalSpawnBook();
        var potential = new GameObject("PagePotential").AddComponent<PagePotentialPicker>();
        potential.Start();
        // None of the three calls above counted a page reward round, a page reward or a book.
        Assert.Equal((0, 0, 0), (progression.pageRewardRounds, progression.pageRewardsSpawned, books.booksSpawned));
        // The picker was removed during Start, before it marked itself started.
        Assert.False(potential.started || potential.gameObject);
        var slot = new KeyItemIcon.DisplayData { keyItemDef = DLC4Content.KeyItems.CursedBook };
        KeyItemIcon.ModifyDisplayData(ref slot);
        Assert.True(slot.hideIcon);
        var other = new KeyItemIcon.DisplayData { keyItemDef = ScriptableObject.CreateInstance<KeyItemDef>() };
        // A key item other than the cursed book keeps its icon, so the hiding is not applied to
        // every slot.
        KeyItemIcon.ModifyDisplayData(ref other);
        Assert.False(other.hideIcon);
    }
}
