// Stand-in for the controller of the lesser catastrophes: queues effects and starts them.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DLC4LesserCatastropheController : MonoBehaviour
    {
        public CatastropheEffect[] _effects = new CatastropheEffect[0];
        public Queue<CatastropheEffect> _queuedEffects = new Queue<CatastropheEffect>();
        public int catastropheCount = 1;

        // Effects started, in order [driver-facing].
        public List<CatastropheEffect> startedEffects = new List<CatastropheEffect>();

        private void Awake()
        {
            // A clone must not share its prefab's collections.
            _queuedEffects = new Queue<CatastropheEffect>();
            startedEffects = new List<CatastropheEffect>();
        }

        public float GetNormalizedFloatServer()
        {
            return Random.value;
        }

        // Queues the first catastropheCount effects and starts them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginCatastrophesServer()
        {
            for (var i = 0; i < catastropheCount && i < _effects.Length; i++)
            {
                _queuedEffects.Enqueue(_effects[i]);
            }
            StartCoroutine(SetMachinesToMain());
        }

        public IEnumerator SetMachinesToMain()
        {
            while (_queuedEffects.Count > 0)
            {
                startedEffects.Add(_queuedEffects.Dequeue());
            }
            yield break;
        }
    }
}
