using System;
using UnityEngine;

namespace FennoVio
{
    // A short-lived world effect: ages, moves with optional drag, runs its tick
    // callback and destroys itself at the end of its life.
    internal class FxObj : MonoBehaviour
    {
        public float age;
        public float life = 1f;
        public bool unscaled;
        public Action<FxObj, float> tick;
        public Action done;
        public Mesh owned;
        public Vector3 vel;
        public float drag;

        Renderer[] rs;
        MaterialPropertyBlock mpb;

        void Update()
        {
            float dt = unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            age += dt;
            // Checked before moving and ticking, so tick only ever sees a fraction in [0, 1).
            if (age >= life) { Destroy(gameObject); return; }
            if (vel != Vector3.zero)
            {
                transform.position += vel * dt;
                // Damping is clamped at zero so a large drag*dt stops the effect rather than
                // reversing it.
                if (drag > 0f) vel *= Mathf.Max(0f, 1f - drag * dt);
            }
            if (tick != null) tick(this, age / life);
        }

        public void Tint(Color c)
        {
            // Renderers are cached on first use; children added later are not tinted.
            if (rs == null) rs = GetComponentsInChildren<Renderer>();
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.SetColor(Mats.ColorId, c);
            for (int i = 0; i < rs.Length; i++) if (rs[i] != null) rs[i].SetPropertyBlock(mpb);
        }

        void OnDestroy()
        {
            // Runtime meshes are not freed with their object, so the owned one is destroyed here.
            if (owned != null) Destroy(owned);
            // Fires on any destruction, not only at the end of life.
            if (done != null) done();
        }
    }

    // A thrown prop: after its time is up it is stopped and switched off
    // rather than destroyed.
    internal class RockLife : MonoBehaviour
    {
        public float until;

        void Update()
        {
            if (Time.time < until) return;
            var rb = GetComponent<Rigidbody>();
            if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            gameObject.SetActive(false);
        }
    }
}
