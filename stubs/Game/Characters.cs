// Stand-in for the game's characters (global namespace): Character, Player, hits, status effects and factions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters }

    private const float SafeFallHeight = 4f;
    private const float FallDamagePerMetre = 5f;

    public Faction m_faction = Faction.Monsters;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    private float m_jumpForce = 8f;
    private float m_jumpStaminaUsage = 10f;
    private float m_maxAirAltitude = float.NegativeInfinity;
    private bool m_groundContact;
    private bool m_dead;
    protected Rigidbody? m_body;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
    }

    protected virtual void FixedUpdate()
    {
        m_groundContact = m_body != null && m_body.grounded;
        UpdateGroundContact(Time.fixedDeltaTime);
    }

    /// <summary>Tracks the highest point of a fall and, on landing, deals fall damage for the height beyond the safe height.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        float altitude = transform.position.y;
        if (!m_groundContact)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, altitude);
            return;
        }
        float fallDistance = m_maxAirAltitude - altitude;
        m_maxAirAltitude = altitude;
        if (fallDistance > SafeFallHeight && !m_dead)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = (fallDistance - SafeFallHeight) * FallDamagePerMetre;
            hit.m_hitType = HitData.HitType.Fall;
            hit.m_point = transform.position;
            hit.m_dir = Vector3.down;
            Damage(hit);
        }
    }

    public bool IsOnGround() => m_groundContact;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead)
        {
            return;
        }
        float total = hit.m_damage.GetTotalDamage();
        // The whole total comes off health, with no armour, resistances or blocking, which the
        // game applies before health drops.
        m_health = Mathf.Max(0f, m_health - total);
        if (m_body != null && hit.m_pushForce > 0f)
        {
            m_body.linearVelocity += hit.m_dir.normalized * (hit.m_pushForce / m_body.mass);
        }
        System.Console.WriteLine("damage: " + name + " took " + Format(total) + hit.m_damage.Describe() + (hit.m_pushForce > 0f ? " push " + Format(hit.m_pushForce) : string.Empty) + ", health " + Format(m_health));
        if (m_health <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    internal static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    protected virtual void OnDeath()
    {
        System.Console.WriteLine(name + " died");
        Destroy(gameObject);
    }

    public bool IsDead() => m_dead;

    public Vector3 GetCenterPoint()
    {
        Collider? collider = GetComponent<Collider>();
        return collider != null ? collider.bounds.center : transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (m_body == null || !m_groundContact || m_dead)
        {
            return;
        }
        // Stamina is spent without first checking that there is enough, so a jump is never refused
        // for lack of it, unlike in the game.
        UseStamina(m_jumpStaminaUsage);
        Vector3 velocity = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(velocity.x, m_jumpForce, velocity.z);
    }

    public virtual void UseStamina(float v)
    {
    }
}

public class Player : Character
{
    public static Player m_localPlayer = null!;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_maxCarryWeight = 300f;
    public float m_dodgeStaminaUsage = 10f;
    public int m_attacksStarted;
    private readonly Inventory m_inventory = new Inventory();
    private SEMan m_seman = null!;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_seman = new SEMan();
        m_localPlayer = this;
    }

    private void Update()
    {
        if (IsDead())
        {
            return;
        }
        PlayerAttackInput(Time.deltaTime);
        if (Input.GetKeyDown(KeyCode.Space) && IsOnGround())
        {
            Jump();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        if (Input.GetMouseButtonDown(0))
        {
            m_attacksStarted++;
        }
    }

    private void Dodge(Vector3 dodgeDir)
    {
        UseStamina(m_dodgeStaminaUsage);
        if (m_body != null)
        {
            m_body.linearVelocity += dodgeDir.normalized * 5f;
        }
        System.Console.WriteLine(name + " dodges " + dodgeDir);
    }

    public Inventory GetInventory() => m_inventory;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    /// <summary>W, A, S and D on the ground plane of the camera's view.</summary>
    public Vector3 GetMoveDir()
    {
        Camera? camera = Camera.main;
        Vector3 forward = camera != null ? camera.transform.forward : transform.forward;
        forward = new Vector3(forward.x, 0f, forward.z).normalized;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += forward;
        if (Input.GetKey(KeyCode.S)) move -= forward;
        if (Input.GetKey(KeyCode.D)) move += right;
        if (Input.GetKey(KeyCode.A)) move -= right;
        return move.normalized;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        // The item is always removed and the call always reports success, ignoring
        // checkWorldLevel. The game can refuse an item, for example food the player cannot eat
        // yet.
        inventory.RemoveItem(item, 1);
        return true;
    }

    protected override void OnDeath()
    {
        // Only a message is printed: the player object stays, and none of the game's other death
        // handling happens.
        System.Console.WriteLine(name + " died");
    }

    /// <summary>
    /// The speed and stealth factors are fixed at 1 here, while the game works them out from skills
    /// and equipment.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStealthFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
    }

    /// <summary>
    /// The base value is returned as it is, without the bonuses that status effects add in the
    /// game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null!;
        }
    }
}

public static class BaseAI
{
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, Self }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_poison;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_poison;

        internal string Describe()
        {
            List<string> parts = new List<string>();
            void Add(string kind, float amount) { if (amount > 0f) parts.Add(kind + " " + Character.Format(amount)); }
            Add("damage", m_damage); Add("blunt", m_blunt); Add("slash", m_slash); Add("pierce", m_pierce); Add("chop", m_chop); Add("pickaxe", m_pickaxe); Add("poison", m_poison);
            return " (" + string.Join(", ", parts) + ")";
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    private Character? m_attacker;

    public Character? GetAttacker() => m_attacker;
    public void SetAttacker(Character? attacker) => m_attacker = attacker;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;

    /// <summary>The stable hash of the effect's object name: two interleaved djb2 hashes.</summary>
    public int NameHash()
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int index = 0; index < name.Length && name[index] != 0; index += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ name[index];
                if (index == name.Length - 1 || name[index + 1] == 0)
                {
                    break;
                }
                hash2 = ((hash2 << 5) + hash2) ^ name[index + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        // resetTime, itemLevel and skillLevel are ignored, and the given object itself is stored.
        // The game keeps its own copy of each added effect and can restart an existing one's
        // timer.
        StatusEffect? existing = m_statusEffects.Find(effect => effect.NameHash() == statusEffect.NameHash());
        if (existing != null)
        {
            return existing;
        }
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}
