// Stand-in for the game's AI controller (RoR2.CharacterAI.BaseAI): the current enemy target, the
// attention fields, skill drivers and the private target refresh timer.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour { }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject { get; set; }
            public HurtBox bestHurtBox;

            public void Reset()
            {
                gameObject = null;
                bestHurtBox = null;
            }
        }

        public readonly Target currentEnemy = new Target();
        public float enemyAttention;
        public float enemyAttentionDuration = 5f;
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        float targetRefreshTimer;

        public HurtBox GetBestHurtBox(GameObject target) => target ? target.GetComponentInChildren<HurtBox>() : null;
    }
}
