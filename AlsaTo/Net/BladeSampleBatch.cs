/*
 * Defines the value structs exchanged over Netcode for blade samples, fatal wounds, life and
 * health state, carried gore, hits and sword clashes. Each struct's NetworkSerialize is the single
 * routine for both writing and reading, so its field order is the wire format and must stay
 * identical on both ends. Enum fields are narrowed to one byte before sending and cast back after
 * reading. The life, wound and health structs implement value equality, and the life state embeds
 * a FatalWound and serializes it after its own fields.
 */
using System;
using AlsaTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Net
{
    /// <summary>
    /// Up to Capacity blade samples sent together as one batch.
    /// </summary>
    public struct BladeSampleBatch : INetworkSerializable
    {
        /// <summary>
        /// Fixed array size: Create allocates this many slots, and serialization never reads or
        /// writes more samples than this.
        /// </summary>
        public const int Capacity = 6;
        public int count;
        public BladeSample[] samples;

        /// <summary>
        /// Gives the writer a non-null array of Capacity slots; before writing, count must not
        /// exceed the filled entries.
        /// </summary>
        public static BladeSampleBatch Create() => new() { samples = new BladeSample[Capacity] };

        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            s.SerializeValue(ref count);
            // On read, this bounds a received count so the loop cannot index past the array. For
            // example, a received 9 becomes 6 and six samples are read; a negative value becomes 0
            // and none are read.
            count = Mathf.Clamp(count, 0, Capacity);
            // A reader may receive into a default struct whose array is null or too short, so a
            // full-size array is allocated before samples are filled in.
            if (s.IsReader && (samples == null || samples.Length < Capacity))
                samples = new BladeSample[Capacity];
            // Only the first count entries go on the wire; slots beyond count are neither sent nor
            // overwritten on read.
            for (int i = 0; i < count; i++)
                samples[i].NetworkSerialize(s);
        }
    }

    /// <summary>
    /// Identity of the fatal wound, stamped by the server.
    /// </summary>
    public struct FatalWound : INetworkSerializable, System.IEquatable<FatalWound>
    {
        /// <summary>
        /// Sentinel for the byte identifiers, meaning no region, organ, impact type, weapon or bone
        /// applies.
        /// </summary>
        public const byte None = 255;

        public DeathCause cause;
        public byte region;
        public byte organ;
        public byte impactType;
        public byte weapon;
        public WoundFlags flags;
        public byte bone;
        public Vector3 point;
        public Vector3 impulse;
        public ulong killerObjectId;

        /// <summary>
        /// Builds a wound with no hit details: the byte identifiers are set to None, while flags,
        /// point, impulse and killerObjectId keep their zero defaults.
        /// </summary>
        public static FatalWound From(DeathCause cause) => new()
            { cause = cause, region = None, organ = None, impactType = None, weapon = None, bone = None };

        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            // The cause travels as one byte, so DeathCause values must fit in 0–255 to survive the
            // round trip.
            byte cause = (byte)this.cause; s.SerializeValue(ref cause); this.cause = (DeathCause)cause;
            s.SerializeValue(ref region);
            s.SerializeValue(ref organ);
            s.SerializeValue(ref impactType);
            s.SerializeValue(ref weapon);
            byte flags = (byte)this.flags; s.SerializeValue(ref flags); this.flags = (WoundFlags)flags;
            s.SerializeValue(ref bone);
            s.SerializeValue(ref point);
            s.SerializeValue(ref impulse);
            s.SerializeValue(ref killerObjectId);
        }

        /// <summary>
        /// Uses Unity's Vector3 ==, which treats vectors within a tiny distance as equal, so nearly
        /// identical points and impulses compare equal.
        /// </summary>
        public bool Equals(FatalWound o) => cause == o.cause && region == o.region &&
                                             organ == o.organ && impactType == o.impactType &&
                                             weapon == o.weapon && flags == o.flags &&
                                             bone == o.bone && point == o.point &&
                                             impulse == o.impulse && killerObjectId == o.killerObjectId;
        public override bool Equals(object obj) => obj is FatalWound w && Equals(w);
        /// <summary>
        /// Hashes only a subset of the fields compared in Equals; equal wounds still hash alike,
        /// but wounds differing only in impactType, bone or impulse collide.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(
            (byte)cause, region, organ, weapon, (byte)flags, point, killerObjectId);
    }

    /// <summary>
    /// Server-authored death/respawn state.
    /// </summary>
    public struct PlayerLifeState : INetworkSerializable, System.IEquatable<PlayerLifeState>
    {
        public bool dead;
        /// <summary>
        /// Sent as a 16-bit counter, so it wraps after 65535.
        /// </summary>
        public ushort lifeId;
        public Vector3 spawnPos;
        public float spawnYaw;
        public DeathCause cause;
        public double deathTime, respawnTime;

        public FatalWound wound;

        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            s.SerializeValue(ref dead);
            s.SerializeValue(ref lifeId);
            s.SerializeValue(ref spawnPos);
            s.SerializeValue(ref spawnYaw);
            // Same one-byte narrowing as FatalWound.cause.
            byte cause = (byte)this.cause; s.SerializeValue(ref cause); this.cause = (DeathCause)cause;
            s.SerializeValue(ref deathTime);
            s.SerializeValue(ref respawnTime);
            // The nested wound is written or read at the end of this struct's data, using the same
            // serializer.
            wound.NetworkSerialize(s);
        }

        /// <summary>
        /// float and double Equals treat NaN as equal to NaN, unlike ==, so a NaN field does not
        /// make a state unequal to itself.
        /// </summary>
        public bool Equals(PlayerLifeState o) => dead == o.dead && lifeId == o.lifeId && spawnPos == o.spawnPos &&
                                                  spawnYaw.Equals(o.spawnYaw) && cause == o.cause &&
                                                  deathTime.Equals(o.deathTime) && respawnTime.Equals(o.respawnTime) &&
                                                  wound.Equals(o.wound);
        public override bool Equals(object obj) => obj is PlayerLifeState p && Equals(p);
        /// <summary>
        /// Leaves respawnTime and wound out of the hash; Equals still compares them.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(
            dead, lifeId, spawnPos, spawnYaw, (byte)cause, deathTime);
    }

    /// <summary>
    /// Server-authored health mirror.
    /// </summary>
    public struct HealthState : INetworkSerializable, System.IEquatable<HealthState>
    {
        public float health;
        public float maxHealth;
        public float bleedRate;
        public byte bandages;
        public byte tourniquets;
        public byte supplyLeft, supplyRight;
        public byte armLeft, armRight, legLeft, legRight;
        public byte breath;
        public byte eyes;
        public byte guts;
        /// <summary>
        /// Any hand other than Left reads the right-hand supply byte.
        /// </summary>
        public Supply SupplyIn(Hand h) => h == Hand.Left ? (Supply)supplyLeft : (Supply)supplyRight;

        /// <summary>
        /// Maps a 0–255 byte to 0–1; for example armLeft 51 gives 0.2. A limb index that matches
        /// none of the four constants returns 0.
        /// </summary>
        public float Impairment(int limb) => (limb == Limbs.ArmL ? armLeft
            : limb == Limbs.ArmR ? armRight
            : limb == Limbs.LegL ? legLeft
            : limb == Limbs.LegR ? legRight : 0) / 255f;
        /// <summary>
        /// Same byte-to-fraction mapping: breath 255 gives 1.0 and 0 gives 0.
        /// </summary>
        public float BreathLoss => breath / 255f;

        public float GutsOut => guts / 255f;

        /// <summary>
        /// Fields go in declaration order; the limb, breath, eyes and guts bytes cost one byte each
        /// on the wire.
        /// </summary>
        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            s.SerializeValue(ref health);
            s.SerializeValue(ref maxHealth);
            s.SerializeValue(ref bleedRate);
            s.SerializeValue(ref bandages);
            s.SerializeValue(ref tourniquets);
            s.SerializeValue(ref supplyLeft);
            s.SerializeValue(ref supplyRight);
            s.SerializeValue(ref armLeft);
            s.SerializeValue(ref armRight);
            s.SerializeValue(ref legLeft);
            s.SerializeValue(ref legRight);
            s.SerializeValue(ref breath);
            s.SerializeValue(ref eyes);
            s.SerializeValue(ref guts);
        }

        public bool Equals(HealthState o) => health.Equals(o.health) && maxHealth.Equals(o.maxHealth) &&
                                              bleedRate.Equals(o.bleedRate) && bandages == o.bandages &&
                                              tourniquets == o.tourniquets && supplyLeft == o.supplyLeft &&
                                              supplyRight == o.supplyRight && armLeft == o.armLeft &&
                                              armRight == o.armRight && legLeft == o.legLeft &&
                                              legRight == o.legRight &&
                                              breath == o.breath && eyes == o.eyes && guts == o.guts;

        public override bool Equals(object obj) => obj is HealthState h && Equals(h);
        /// <summary>
        /// Hashes only some fields; states equal under Equals still get the same hash.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(health, maxHealth,
            bleedRate, bandages, tourniquets, supplyLeft, supplyRight, eyes);
    }

    /// <summary>
    /// A carried body part, pinned by a local pose relative to the victim's bone.
    /// </summary>
    public struct GoreCarry : INetworkSerializable
    {
        /// <summary>
        /// The two values allowed in kind.
        /// </summary>
        public const byte Limb = 0, CorpseBone = 1;

        public Hand hand;
        /// <summary>Limb or CorpseBone.</summary>
        public byte kind;
        public ulong victim;
        public ushort life;
        public byte index;
        public Vector3 localPos;
        public Quaternion localRot;
        public bool heavy;

        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            // Hand is an enum and is serialized directly rather than narrowed by hand to a byte.
            s.SerializeValue(ref hand);
            s.SerializeValue(ref kind);
            s.SerializeValue(ref victim);
            s.SerializeValue(ref life);
            s.SerializeValue(ref index);
            s.SerializeValue(ref localPos);
            // The rotation goes on the wire as a full Quaternion, unlike the single yaw float in
            // PlayerLifeState.
            s.SerializeValue(ref localRot);
            s.SerializeValue(ref heavy);
        }
    }

    /// <summary>
    /// One resolved hit, server-authored.
    /// </summary>
    public struct HitReport : INetworkSerializable
    {
        public ulong attackerObjectId, victimObjectId;
        public Vector3 point;
        public Vector3 normal;
        public Vector3 penetrationDir;
        public byte impactType;
        public byte region;
        /// <summary>
        /// A 16-bit mask, so at most 16 organs can be flagged in one hit.
        /// </summary>
        public ushort organMask;
        public bool blocked;
        public bool killed;
        public float contactSpeed;
        public float energy;
        public float depthCm;
        public float pathDepthCm;
        public float energyDepthCm;
        public float alignment;
        public float damage;
        public float bleedRate;
        public byte severedBoneCode;
        public Vector3 bladeVelocity;
        public Vector3 bladeFlat;
        public byte bladeFraction;
        public byte volume;

        public ulong weaponObjectId;
        public bool projectile;
        public HitFlags flags;

        /// <summary>
        /// True if any bit of f is set in flags; a combined mask passes when just one of its flags
        /// is present.
        /// </summary>
        public bool Has(HitFlags f) => (flags & f) != 0;

        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            // Serialization order differs from declaration order, with flags and weapon fields
            // first; this is harmless because writer and reader share this sequence, but
            // reordering lines here changes the wire format for both.
            byte flags = (byte)this.flags; s.SerializeValue(ref flags); this.flags = (HitFlags)flags;
            s.SerializeValue(ref weaponObjectId);
            s.SerializeValue(ref projectile);
            s.SerializeValue(ref severedBoneCode);
            s.SerializeValue(ref bladeVelocity);
            s.SerializeValue(ref bladeFlat);
            s.SerializeValue(ref bladeFraction);
            s.SerializeValue(ref volume);
            s.SerializeValue(ref attackerObjectId);
            s.SerializeValue(ref victimObjectId);
            s.SerializeValue(ref point);
            s.SerializeValue(ref normal);
            s.SerializeValue(ref penetrationDir);
            s.SerializeValue(ref impactType);
            s.SerializeValue(ref region);
            s.SerializeValue(ref organMask);
            s.SerializeValue(ref blocked);
            s.SerializeValue(ref killed);
            s.SerializeValue(ref contactSpeed);
            s.SerializeValue(ref energy);
            s.SerializeValue(ref depthCm);
            s.SerializeValue(ref pathDepthCm);
            s.SerializeValue(ref energyDepthCm);
            s.SerializeValue(ref alignment);
            s.SerializeValue(ref damage);
            s.SerializeValue(ref bleedRate);
        }
    }

    /// <summary>
    /// A clash between two swords.
    /// </summary>
    public struct ClashReport : INetworkSerializable
    {
        public ulong swordAObjectId;
        public ulong swordBObjectId;
        public Vector3 point;
        public Vector3 normal;
        public float intensity;
        public bool parry;
        public ulong stunnedPlayerObjectId;

        /// <summary>
        /// All fields are written and read in declaration order, with no narrowing or clamping.
        /// </summary>
        public void NetworkSerialize<TS>(BufferSerializer<TS> s) where TS : IReaderWriter
        {
            s.SerializeValue(ref swordAObjectId);
            s.SerializeValue(ref swordBObjectId);
            s.SerializeValue(ref point);
            s.SerializeValue(ref normal);
            s.SerializeValue(ref intensity);
            s.SerializeValue(ref parry);
            s.SerializeValue(ref stunnedPlayerObjectId);
        }
    }
}
