// Stand-in for the game's character master: the lasting part of a character (inventory, loadout, team) that owns its body.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        private float luckValue;

        public Loadout loadout = new Loadout();
        public GameObject bodyPrefab;

        public Inventory inventory => GetComponent<Inventory>();

        public TeamIndex teamIndex { get; set; }

        public float luck
        {
            get => luckValue;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => luckValue = value;
        }

        // The live body whose master is this one, or null.
        public CharacterBody GetBody()
        {
            foreach (var body in FindObjectsOfType<CharacterBody>())
            {
                if (body.master == this)
                {
                    return body;
                }
            }
            return null;
        }

        // Instantiates bodyPrefab (an inactive prefab comes out active) as this master's body.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var bodyObject = Instantiate(bodyPrefab, position, rotation);
            var body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            bodyObject.SetActive(true);
            return body;
        }

        public void SetLoadoutServer(Loadout newLoadout)
        {
            newLoadout.Copy(loadout);
        }

        // On a client: takes the server's loadout.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeserialize(Loadout serverLoadout)
        {
            serverLoadout.Copy(loadout);
        }
    }
}
