using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>A segment broken off the body: it is launched, tumbles and falls under
    /// gravity, and is destroyed when its short life runs out.</summary>
    public class FallingBit : MonoBehaviour
    {
        Vector3 velocity;
        Vector3 spin;
        float life = 1.4f;

        public void Launch(Vector3 initialVelocity)
        {
            velocity = initialVelocity;
            // Random spin of up to 400 degrees per second about a random axis, applied in world
            // space by Update.
            spin = Random.insideUnitSphere * 400f;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Velocity is updated before position, so gravity already acts on the first frame's
            // move.
            velocity += Physics.gravity * dt;
            transform.position += velocity * dt;
            transform.Rotate(spin * dt, Space.World);
            life -= dt;
            if (life <= 0f) Destroy(gameObject);
        }
    }
}
