// Stand-in for the game's ProjectM components, stat enums and modifiable values that the plug-in reads.
using Stunlock.Core;
using Stunlock.Network;
using Unity.Entities;
using Unity.Mathematics;

namespace ProjectM
{
    public struct ModifiableFloat { public float _Value; }
    public struct ModifiableEntity { public Entity _Value; }
    public struct ModifiablePrefabGUID { public PrefabGUID _Value; }

    public enum UnitStatType
    {
        PhysicalPower, SpellPower, WeaponSkillPower,
        PhysicalCriticalStrikeChance, PhysicalCriticalStrikeDamage, SpellCriticalStrikeChance, SpellCriticalStrikeDamage,
        PrimaryAttackSpeed, AbilityAttackSpeed,
        WeaponCooldownRecoveryRate, SpellCooldownRecoveryRate, UltimateCooldownRecoveryRate, CooldownRecoveryRate,
        PhysicalLifeLeech, SpellLifeLeech, PrimaryLifeLeech,
        MinionDamage, DamageVsVBloods, DamageVsUndeads, DamageVsHumans, DamageVsBeasts, DamageVsDemons, DamageVsMechanical, DamageVsVampires,
        MaxHealth, PhysicalResistance, SpellResistance, DamageReduction, HealingReceived, CorruptionDamageReduction,
        MovementSpeed, ReducedBloodDrain, ResourceYield,
    }

    /// <summary>How a stat modifier applies, with the game's numbers: Add (3) and AddToBase (6) add, MultiplyBaseAdd (5) scales the base (StatSheet casts these).</summary>
    public enum ModificationType
    {
        Multiply = 0,
        Set = 1,
        Min = 2,
        Add = 3,
        Max = 4,
        MultiplyBaseAdd = 5,
        AddToBase = 6,
    }

    public enum EquipmentType { Bag, Headgear, Chest, Gloves, Legs, Footgear, Cloak, MagicSource, Weapon }

    /// <summary>(ButtonInputAction)100 is the primary attack (ClickGuard casts it).</summary>
    public enum ButtonInputAction { None = 0, Primary = 100 }

    // --- on characters and units ---

    public struct Health
    {
        public float Value;
        public ModifiableFloat MaxHealth;
        public bool IsDead;
        /// <summary>Server time (Unix seconds) of death.</summary>
        public double TimeOfDeath;
    }

    public struct UnitStats
    {
        public ModifiableFloat PhysicalPower;
        public ModifiableFloat SpellPower;
        public ModifiableFloat PhysicalResistance;
        public ModifiableFloat SpellResistance;
        public ModifiableFloat DamageReduction;
        public ModifiableFloat HealingReceived;
        public ModifiableFloat CorruptionDamageReduction;
        public ModifiableFloat ReducedBloodDrain;
    }

    public struct VampireSpecificAttributes
    {
        public ModifiableFloat WeaponSkillPower;
        public ModifiableFloat PhysicalCriticalStrikeChance;
        public ModifiableFloat PhysicalCriticalStrikeDamage;
        public ModifiableFloat SpellCriticalStrikeChance;
        public ModifiableFloat SpellCriticalStrikeDamage;
        public ModifiableFloat ResourceYieldModifier;
    }

    public struct AbilityBar_Shared
    {
        public ModifiableFloat PrimaryAttackSpeed;
        public ModifiableFloat AbilityAttackSpeed;
        public ModifiableFloat WeaponCooldownRecoveryRate;
        public ModifiableFloat SpellCooldownRecoveryRate;
        public ModifiableFloat UltimateCooldownRecoveryRate;
        public ModifiableFloat CooldownRecoveryRate;
        public PrefabGUID CastGroupPrefabGuid;
        public PrefabGUID CastAbilityPrefabGuid;
        public double CastStartTime;
        public float CastTime;
    }

    public struct LifeLeech
    {
        public ModifiableFloat PhysicalLifeLeechFactor;
        public ModifiableFloat SpellLifeLeechFactor;
        public ModifiableFloat PrimaryLeechFactor;
    }

    public struct Movement { public ModifiableFloat Speed; }
    public struct Blood { public PrefabGUID BloodType; }
    public struct EntityOwner { public Entity Owner; }
    public struct Follower { public ModifiableEntity Followed; }
    public struct Projectile { }
    public struct HitColliderCast { }
    public struct VBloodConsumeSource { }

    public struct EntityAbilityInput
    {
        public bool Interrupt;
        public ButtonInputAction CastInput;
        public Entity QueuedCastGroup;
        public Entity PrepareCastGroup;
    }

    public struct EquipmentSlot { public NetworkedEntity SlotEntity; }

    public struct Equipment
    {
        public EquipmentSlot ArmorHeadgearSlot;
        public EquipmentSlot ArmorChestSlot;
        public EquipmentSlot ArmorGlovesSlot;
        public EquipmentSlot ArmorLegsSlot;
        public EquipmentSlot ArmorFootgearSlot;
        public EquipmentSlot CloakSlot;
        public EquipmentSlot GrimoireSlot;
        public EquipmentSlot WeaponSlot;
        public EquipmentSlot BagSlot;
    }

    /// <summary>Buffer element: an item stack in an inventory.</summary>
    public struct InventoryBuffer { public PrefabGUID ItemType; }

    /// <summary>Buffer element: an inventory that belongs to a character.</summary>
    public struct InventoryInstanceElement { public NetworkedEntity ExternalInventoryEntity; }

    // --- buffs ---

    public struct Buff
    {
        public Entity Target;
        public byte Stacks;
    }

    /// <summary>Buffer element on a unit: one active buff.</summary>
    public struct BuffBuffer
    {
        public Entity Entity;
        public PrefabGUID PrefabGuid;
    }

    public struct VbloodGhostBuff_Shared
    {
        /// <summary>Server time (Unix seconds) at which the ghost ends and the boss returns.</summary>
        public double DestroyTime;
    }

    public struct Script_BloodAltar_TrackVBloodUnit_Shared { public PrefabGUID TrackedUnit; }

    // --- abilities and passives ---

    public struct AbilityGroupState
    {
        public NetworkedEntity Character;
        public PrefabGUID GroupId;
    }

    public struct AbilityState { public NetworkedEntity GroupEntity; }

    public struct AbilityCooldownState
    {
        /// <summary>Server time (Unix seconds) at which the cooldown ends.</summary>
        public double CooldownEndTime;
        public float CurrentCooldown;
    }

    public struct AbilityCooldownData { public ModifiableFloat Cooldown; }

    /// <summary>Buffer element on a character: one ability bar slot.</summary>
    public struct AbilityGroupSlotBuffer
    {
        public PrefabGUID BaseAbilityGroupOnSlot;
        public NetworkedEntity GroupSlotEntity;
    }

    public struct AbilityGroupSlot
    {
        public int SlotId;
        public ModifiablePrefabGUID GroupGuid;
    }

    /// <summary>Buffer element: an equipped passive.</summary>
    public struct ActivePassivesBuffer { public PrefabGUID PrefabGuid; }

    /// <summary>Buffer element: an unlocked passive.</summary>
    public struct UnlockedPassivesBuffer { }

    // --- combat text ---

    /// <summary>A floating combat number on the client.</summary>
    public struct ScrollingCombatTextMessage
    {
        public float Value;
        public NetworkedEntity Source;
        public NetworkedEntity Target;
        public PrefabGUID SourceObjectType;
        public PrefabGUID Type;
        public float3 Position;
    }
}

namespace ProjectM.Shared
{
    /// <summary>Buffer element on a buff: one stat change.</summary>
    public struct ModifyUnitStatBuff_DOTS
    {
        public UnitStatType StatType;
        public ModificationType ModificationType;
        public float Value;
        public bool IncreaseByStacks;
        public float ValueByStacks;
    }
}
