using System;
using UnityEngine;

namespace Metalbound
{
    /// <summary>
    /// Carries a fired coin or nail in a straight line. It hits the first character other than its owner on the path it
    /// travelled each physics step. On a hit, on meeting something solid, or when its flight time is up, it turns
    /// gravity back on and removes itself, and the drop stays a normal item and metal anchor.
    /// </summary>
    public sealed class CoinshotProjectile : MonoBehaviour
    {
        private const float SweepRadius = 0.1f;
        private Player? owner;
        private float damage;
        private Vector3 direction;
        private float expiresAt;
        private Vector3 lastPosition;

        /// <summary>
        /// The speed is already on the body, which FireCoinshot sets before this is called, so only the direction is
        /// kept for the hit.
        /// </summary>
        public void Configure(Player owner, float damage, Vector3 direction, float speed, float lifetime)
        {
            this.owner = owner;
            this.damage = damage;
            this.direction = direction.normalized;
            expiresAt = Time.time + lifetime;
            lastPosition = transform.position;
        }

        private void FixedUpdate()
        {
            Vector3 travelled = transform.position - lastPosition;
            float distance = travelled.magnitude;
            if (distance > 0.0001f)
            {
                RaycastHit[] hits = Physics.SphereCastAll(lastPosition, SweepRadius, travelled / distance, distance, ~0, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null || hit.collider.transform.IsChildOf(transform))
                    {
                        continue;
                    }
                    Character? character = hit.collider.GetComponentInParent<Character>();
                    if (character == owner || (character != null && character.IsDead()))
                    {
                        continue;
                    }
                    if (character != null)
                    {
                        HitCharacter(character, hit.point);
                    }
                    StopFlying();
                    return;
                }
            }
            lastPosition = transform.position;
            if (Time.time >= expiresAt)
            {
                StopFlying();
            }
        }

        private void HitCharacter(Character character, Vector3 point)
        {
            HitData hit = new HitData();
            hit.m_damage.m_pierce = damage;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = point;
            hit.m_dir = direction;
            hit.SetAttacker(owner);
            character.Damage(hit);
        }

        private void StopFlying()
        {
            Rigidbody? body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.useGravity = true;
            }
            Destroy(this);
        }
    }
}
