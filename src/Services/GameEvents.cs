using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DragUI.Services;

/// <summary>
/// Builds the client-side network event entities the game sends to the
/// server (the same events <see cref="GameInspector"/> logs).
/// </summary>
internal static class GameEvents
{
	public static bool RequestVBloodPositions() =>
		TryCreate<GetVBloodPositionsEvent>(NetworkEvents.EventId_GetVBloodPositionsEvent, out _);

	/// Starts tracking the given V Blood unit.
	public static bool StartTracking(PrefabGUID vblood)
	{
		if (!TryCreate<StartTrackVBloodUnitEventV2>(NetworkEvents.EventId_StartTrackVBloodUnitEventV2, out Entity entity))
		{
			return false;
		}

		entity.Write(new StartTrackVBloodUnitEventV2 { HuntTarget = vblood });
		return true;
	}

	public static bool StopTracking() =>
		TryCreate<StopTrackVBloodUnitEvent>(NetworkEvents.EventId_StopTrackVBloodUnitEvent, out _);

	/// Equips the item in the given inventory slot (never as cosmetic).
	public static bool EquipItem(int inventorySlot)
	{
		if (!TryCreate<EquipItemEvent>(NetworkEvents.EventId_EquipItemEvent, out Entity entity))
		{
			return false;
		}

		entity.Write(new EquipItemEvent { SlotIndex = inventorySlot, IsCosmetic = false });
		return true;
	}

	/// Asks the server to activate a V Blood ability; the server decides whether it's allowed.
	public static bool ActivateVBloodAbility(PrefabGUID ability, bool primarySlot)
	{
		if (!TryCreate<ActivateVBloodAbilityEvent>(NetworkEvents.EventId_ActivateVBloodAbilityEvent, out Entity entity))
		{
			return false;
		}

		entity.Write(new ActivateVBloodAbilityEvent { AbilityGUID = ability, PrimarySlot = primarySlot });
		return true;
	}

	/// Equips a spell school passive into the given slot.
	public static bool EquipPassive(PrefabGUID passive, int slot)
	{
		if (!TryCreate<EquipSpellSchoolPassive>(NetworkEvents.EventId_EquipSpellSchoolPassive, out Entity entity))
		{
			return false;
		}

		entity.Write(new EquipSpellSchoolPassive { Passive = passive, Slot = slot });
		return true;
	}

	public static bool UnequipPassive(int slot)
	{
		if (!TryCreate<UnEquipSpellSchoolPassive>(NetworkEvents.EventId_UnEquipSpellSchoolPassive, out Entity entity))
		{
			return false;
		}

		entity.Write(new UnEquipSpellSchoolPassive { Slot = slot });
		return true;
	}

	/// <summary>
	/// Returns false without creating anything when either local entity is missing, so callers
	/// never write to Entity.Null.
	/// </summary>
	private static bool TryCreate<TEvent>(int eventId, out Entity entity)
	{
		entity = Entity.Null;
		Entity character = Core.LocalCharacter;
		Entity user = Core.LocalUser;
		if (character == Entity.Null || user == Entity.Null)
		{
			return false;
		}

		EntityManager em = Core.EntityManager;
		// The tag plus FromCharacter and NetworkEventType mark the entity for sending; the event
		// struct component is added empty and filled by the caller.
		entity = em.CreateEntity(
			ComponentType.ReadOnly(Il2CppType.Of<FromCharacter>()),
			ComponentType.ReadOnly(Il2CppType.Of<NetworkEventType>()),
			ComponentType.ReadOnly(Il2CppType.Of<SendNetworkEventTag>()),
			ComponentType.ReadOnly(Il2CppType.Of<TEvent>()));
		entity.Write(new FromCharacter { Character = character, User = user });
		// Never flagged as admin or debug, so these go out as ordinary player events.
		entity.Write(new NetworkEventType { EventId = eventId, IsAdminEvent = false, IsDebugEvent = false });
		return true;
	}
}
