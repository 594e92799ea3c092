/*
 * Checks the gate on Winnowing trial entrances. An entrance is destroyed as it spawns until the
 * players' Hexes reach the needed points. Once it goes through, it is announced a single time.
 * Spawns from cards or spawners are refused until the scene has a trial. The gong counts a strike
 * only once the points reach a need that grows by five for each connected player. Entrance builds
 * a prefab whose gong sits on an inactive child, so the gate has to search inactive children.
 */
using EntityStates.Interactables.TrialGong;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[Collection("plugin")]
public class WinnowingGateTests
{
    // A trial entrance prefab: its gong sits on an inactive child.
    static GameObject Entrance()
    {
        GameObject entrance = new GameObject("Entrance");
        GameObject gong = new GameObject("Gong", typeof(TrialGongInteraction));
        gong.transform.SetParent(entrance.transform);
        gong.SetActive(false);
        return entrance;
    }

    [Fact]
    public void EntranceWaitsForHexPointsAndIsAnnouncedOncePerGong()
    {
        Game.NewRun();
        Chat.messages.Clear();
        CharacterMaster player = Game.NewPlayer();
        GameObject blocked = Entrance();
        NetworkServer.Spawn(blocked);
        // Unity's bool conversion is false for a destroyed object, so the blocked entrance was
        // removed during the spawn.
        Assert.False(blocked);
        Assert.Empty(Chat.messages);

        // With one player, this Hex is enough to meet the need.
        player.inventory.GiveItemPermanent(Game.Item("Blindness"), 1);
        GameObject allowed = Entrance();
        NetworkServer.Spawn(allowed);
        // A second spawn of the same entrance is not announced again.
        NetworkServer.Spawn(allowed);
        Assert.True(allowed);
        Assert.Equal(new[] { "<style=cEvent>An invitation echoes from beyond.</style>" }, Chat.messages);
    }

    [Fact]
    public void EveryConnectedPlayerAddsFivePointsToTheNeedEvenWithoutAnInventory()
    {
        Game.NewRun();
        CharacterMaster holder = Game.NewPlayer();
        // A connected master without an inventory still adds five to the need.
        new GameObject("NoInventory", typeof(CharacterMaster), typeof(PlayerCharacterMasterController));
        // A disconnected player adds nothing to the need.
        Game.NewPlayer().GetComponent<PlayerCharacterMasterController>().isConnected = false;
        GongWaitForInteraction gong = new GongWaitForInteraction();
        // A custom rare Hex: 5 of the 10 points needed.
        holder.inventory.GiveItemPermanent(Game.Item("WeightedHexEvolution"), 1);
        gong.OnStruck();
        // 5 of 10 points leaves the strike uncounted.
        Assert.Equal(0, gong.strikeCount);

        // 5 + 3 + 1 + 1 = 10.
        holder.inventory.GiveItemPermanent(Game.Item("HexCurse"), 1);
        holder.inventory.GiveItemPermanent(Game.Item("Mimicry"), 2);
        gong.OnStruck();
        Assert.Equal(1, gong.strikeCount);
    }

    [Fact]
    public void EntranceSpawnsPassOnceTheSceneHasATrial()
    {
        Game.NewRun();
        Game.NewPlayer();
        SpawnCard card = ScriptableObject.CreateInstance<SpawnCard>();
        InstantiatePrefabBehavior spawner = new GameObject("Spawner").AddComponent<InstantiatePrefabBehavior>();
        card.prefab = spawner.prefab = Entrance();
        // With no TrialController in the scene, both routes return null.
        Assert.Null(card.Spawn(Vector3.zero, Quaternion.identity, null));
        Assert.Null(spawner.InstantiatePrefab());

        new GameObject("Trial", typeof(TrialController));
        Assert.NotNull(card.Spawn(Vector3.zero, Quaternion.identity, null));
        Assert.NotNull(spawner.InstantiatePrefab());
    }
}
