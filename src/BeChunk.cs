using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// A rigid shard that falls under gravity, spins, bounces on landing and comes to rest, then
    /// sinks away before it expires. Stone chunks trail smoke and embers; flesh chunks shed blood.
    /// </summary>
    internal class BeChunk : MonoBehaviour
    {
        public float size = 1f;
        public float life = 12f;
        internal Mesh capturedSurface;     // owned by this chunk and freed with it

        private void OnDestroy()
        {
            if (capturedSurface != null) Object.Destroy(capturedSurface);
        }

        public bool flesh;                 // bleeds on landing and while falling
        internal Transform cutFace;        // where falling blood drops are emitted from
        public Vector3 v, spin;
        public float restY = -3f;
        private float age = 0f, fxT;
        private bool rest, landed;

        private void Update()
        {
            float dt = Time.deltaTime; age += dt;
            // Destroying the object runs OnDestroy, which frees capturedSurface.
            if (age > life) { Object.Destroy(gameObject); return; }
            Vector3 p = transform.position;
            if (!rest)
            {
                v.y -= 24f * dt;
                p += v * dt;
                transform.rotation = Quaternion.Euler(spin * dt) * transform.rotation;
                if (p.y <= restY)
                {
                    p.y = restY;
                    // Only the first landing, or a later one still falling faster than 6, plays an
                    // impact. Later hits use half size and 3 blood drops instead of 11.
                    if (!landed || v.y < -6f)
                    {
                        // only the initial strike (or a fresh fall) rings — the creaks don't machine-gun
                        VfxKit.Impact(p, v, size * (landed ? 0.5f : 1f), GroundHit.Drop);
                        if (flesh) Behemoth.Blood(p, Vector3.up, size, landed ? 3 : 11, restY);
                        landed = true;
                    }
                    // A slower landing settles for good, because rest is never cleared.
                    if (v.y < -4f)           // small hard bounce while it still has speed
                    {
                        // Keeps 45% of horizontal speed and reflects 22% of vertical, so landing
                        // at -20 rebounds at 4.4.
                        v = new Vector3(v.x * 0.45f, -v.y * 0.22f, v.z * 0.45f);
                        spin *= 0.4f;
                    }
                    else rest = true;
                }
                transform.position = p;
            }
            else if (age > life - 2.5f)     // sink below the rest height as it finishes
            {
                // Sinks 0.5 × size per second over the last 2.5 s, ending 1.25 × size below restY.
                transform.position = p + Vector3.down * (0.5f * size * dt);
            }
            fxT -= dt;
            // Trails stop after age 7, and their spacing widens with age: 0.32 s at age 5.
            if (fxT > 0f || age > 7f) return;
            fxT = 0.12f + age * 0.04f;
            if (flesh)
            {
                // Flesh drips less often, once every 1.05 s at age 5.
                fxT = 0.25f + age * 0.16f;                       // wet drops off a falling limb
                if (!rest && cutFace != null) Behemoth.EmitBloodDrop(cutFace.position, v * 0.65f + Vector3.down * size, size * 0.08f, restY - 0.45f * size);
            }
            else
            {
                Chunks.EmitX(ChunkKind.Smoke, p + UnityEngine.Random.insideUnitSphere * (0.5f * size),
                    Vector3.up * UnityEngine.Random.Range(1f, 2f), new Color(0.22f, 0.20f, 0.19f, 0.45f), new Color(0.45f, 0.43f, 0.42f, 0.10f),
                    0.4f * size, 1.4f * size, UnityEngine.Random.Range(1f, 1.8f), -0.6f, 1.20f, float.NaN, 0.8f, 8);   // floating ashen wake
                if (UnityEngine.Random.value < 0.5f)
                    Chunks.EmitX(ChunkKind.Ember, p,
                        UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * 2f, BePal.Ray, BePal.RayDeep,
                        0.05f, 0.015f, UnityEngine.Random.Range(0.8f, 1.6f), -0.5f, 0.9f, float.NaN, 0.5f, 0);
            }
        }
    }
}
