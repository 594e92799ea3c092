using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// Sets the game up as a test needs it: a fresh scene with a run on the server, and players as
/// the game builds them.
/// </summary>
static class Game
{
    /// <summary>
    /// Loads a new active scene (destroying what the last test left) and starts a new run.
    /// </summary>
    public static Run NewRun(string scene = "test")
    {
        if (Run.instance) Object.Destroy(Run.instance.gameObject);
        SceneManager.LoadScene(scene);
        NetworkServer.active = true;
        return new GameObject("Run").AddComponent<Run>();
    }

    /// <summary>
    /// A connected player: a master with its inventory, and a live body with health and an
    /// interactor.
    /// </summary>
    public static CharacterMaster NewPlayer()
    {
        GameObject player = new GameObject("Player");
        player.AddComponent<Inventory>();
        CharacterMaster master = player.AddComponent<CharacterMaster>();
        player.AddComponent<PlayerCharacterMasterController>();
        GameObject bodyObject = new GameObject("PlayerBody");
        CharacterBody body = bodyObject.AddComponent<CharacterBody>();
        body.master = master;
        HealthComponent health = bodyObject.AddComponent<HealthComponent>();
        health.fullHealth = health.health = 100f;
        bodyObject.AddComponent<Interactor>();
        return master;
    }

    public static ItemIndex Item(string name) => ItemCatalog.FindItemIndex(name);
}
