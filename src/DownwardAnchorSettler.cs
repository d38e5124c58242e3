using UnityEngine;

namespace Metalbound
{
    /// <summary>
    /// Goes on every thrown coin and every fired coin or nail. Until it reports settled, a Push or Pull moves the loose
    /// drop itself; once settled the drop is a fixed anchor and stays one.
    /// </summary>
    public sealed class DownwardAnchorSettler : MonoBehaviour
    {
        private const float RestSpeed = 0.25f;
        private const float ProbeRadius = 0.02f;
        private const float ProbeReach = 0.1f;
        private Vector3 flightDirection = Vector3.down;
        private bool isNail;

        public bool IsSettled { get; private set; }

        public void Configure(Vector3 direction, bool isNail)
        {
            flightDirection = direction.normalized;
            this.isNail = isNail;
        }

        /// <summary>
        /// Any drop settles once it rests on something solid below it. A nail also settles where something solid has
        /// stopped its flight along the fired direction.
        /// </summary>
        private void FixedUpdate()
        {
            Rigidbody? body = GetComponent<Rigidbody>();
            if (IsSettled || body == null)
            {
                return;
            }
            bool resting = body.linearVelocity.magnitude <= RestSpeed && IsSolidAlong(Vector3.down);
            bool nailStopped = isNail && Vector3.Dot(body.linearVelocity, flightDirection) <= RestSpeed && IsSolidAlong(flightDirection);
            IsSettled = resting || nailStopped;
        }

        /// <summary>
        /// Probes just past the drop's own collider. The drop's colliders and any character are ignored, so only terrain
        /// or objects count as solid.
        /// </summary>
        private bool IsSolidAlong(Vector3 direction)
        {
            Collider? collider = GetComponent<Collider>();
            Vector3 origin = collider != null ? collider.bounds.center : transform.position;
            float reach = (collider != null ? collider.bounds.extents.magnitude : 0f) + ProbeReach;
            foreach (RaycastHit hit in Physics.SphereCastAll(origin, ProbeRadius, direction, reach, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(transform) && hit.collider.GetComponentInParent<Character>() == null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
