using UnityEngine;

namespace AlsaTo.Feedback
{
    // destroys its object once it has lived the given number of seconds
    public sealed class TimedDestroy : MonoBehaviour
    {
        public float seconds = 60f;

        float m_Born;

        /// <summary>
        /// The lifetime counts from the first frame, not from creation.
        /// </summary>
        void Start() { m_Born = Time.time; }

        void Update()
        {
            // The check is strict, so even zero seconds survives the first frame.
            if (Time.time - m_Born > seconds) Destroy(gameObject);
        }
    }
}
