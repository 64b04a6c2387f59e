// Stand-in for the Unity engine: the built-in components the game uses. Nothing is drawn, and the
// physics has no gravity and no collisions: a body moves by its velocity, slowed by its damping.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity;
        public float linearDamping;
        public float gravityScale = 1f;
        public bool simulated = true;
        Vector2? moveTarget;

        /// <summary>The transform's position.</summary>
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>Applied at the next physics step.</summary>
        public void MovePosition(Vector2 target) => moveTarget = target;

        internal static void Step()
        {
            float step = Time.fixedDeltaTime;
            foreach (Rigidbody2D body in FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None))
            {
                if (body.simulated)
                {
                    if (body.moveTarget.HasValue) body.position = body.moveTarget.Value;
                    body.position += body.linearVelocity * step;
                    body.linearVelocity = body.linearVelocity * (1f / (1f + step * body.linearDamping));
                }
                body.moveTarget = null;
            }
        }
    }

    public class Renderer : Behaviour { }

    public class SpriteRenderer : Renderer
    {
        public bool flipX;
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour { }

    /// <summary>Keeps the parameters it is given; there is no animation.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => parameters[name] = value;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out object value) ? (float)value : 0f;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object value) && (bool)value;
    }
}
