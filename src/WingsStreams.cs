/*
 * Keeps two child markers at a player's feet, each carrying a feather stream, and stops them on
 * request or once the player is gone. Init uses the foot bones when FootStep lists at least two;
 * otherwise the markers sit 0.14 m either side of the player at 0.08 m height. LateUpdate
 * re-places them every frame. Stop turns off emission on every child particle system and destroys
 * the object after 3 s, so particles already emitted can finish.
 */
namespace WeldaVex
{
    internal class WingsStreams : UnityEngine.MonoBehaviour
    {
        Player _pl;
        UnityEngine.Transform[] _feet;
        readonly UnityEngine.Transform[] _at = new UnityEngine.Transform[2];
        bool _stopped;

        internal void Init(Player pl)
        {
            _pl = pl;

            FootStep foot = pl != null ? pl.GetComponent<FootStep>() : null;
            if (foot != null && foot.m_feet != null && foot.m_feet.Length >= 2)
            {
                _feet = foot.m_feet;
            }

            for (int i = 0; i < 2; i++)
            {
                UnityEngine.GameObject marker = new UnityEngine.GameObject(i == 0 ? "LeftFoot" : "RightFoot");
                marker.transform.SetParent(transform, false);
                _at[i] = marker.transform;
                Place(i);
                Feathers.FootStream(marker.transform);
            }
        }

        void Place(int i)
        {
            if (_pl == null || _at[i] == null) { return; }

            // Each marker follows its own foot bone; a destroyed bone falls back to the offset
            // placement.
            if (_feet != null && _feet[i] != null)
            {
                _at[i].position = _feet[i].position;
                return;
            }

            // No foot bones: just beside the player, near the ground.
            _at[i].position = _pl.transform.position
                + _pl.transform.right * (i == 0 ? -0.14f : 0.14f)
                + UnityEngine.Vector3.up * 0.08f;
        }

        void LateUpdate()
        {
            if (_stopped) { return; }
            if (_pl == null)
            {
                Stop();
                return;
            }

            Place(0);
            Place(1);
        }

        internal void Stop()
        {
            // Repeat calls return early, so the delayed destroy is scheduled only once.
            if (_stopped) { return; }
            _stopped = true;

            foreach (UnityEngine.ParticleSystem ps in GetComponentsInChildren<UnityEngine.ParticleSystem>(true))
            {
                UnityEngine.ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
            }
            UnityEngine.Object.Destroy(gameObject, 3f);
        }
    }
}
