// Stand-in for the game's application object: kept across scenes, it raises onFixedUpdate each fixed step.
using System;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        private void FixedUpdate()
        {
            onFixedUpdate?.Invoke();
        }
    }
}
