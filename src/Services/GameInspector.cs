/*
 * Logs a one-line summary of each network event the client sends, and dumps which prefabs sit in
 * the local character's ability and passive slots. LogSentEvent turns the event id into a name
 * through a reverse map of NetworkEvents' EventId_ properties, built once on first use, and skips
 * a few noisy events. It formats fields for four known payload types and otherwise lists the
 * entity's component names without the carrier components. DumpCharacter appends everything to one
 * StringBuilder, so each dump is a single log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DragUI.Data;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace DragUI.Services;

/// <summary>
/// Diagnostics for client->server events: names the events the client sends
/// and dumps which prefabs are bound to the character's passive and ability
/// slots.
/// </summary>
internal static class GameInspector
{
	/// <summary>
	/// Event names as returned by EventName; events with these names are not logged at all.
	/// </summary>
	private static readonly HashSet<string> _quietEvents = new()
	{
		"GetVBloodPositionsEvent",
		"SpellModSetAckEvent",
	};

	/// <summary>
	/// Components that carry any sent event alongside its payload, as GameEvents.TryCreate adds
	/// them. For example, an entity with FromCharacter, NetworkEventType, SendNetworkEventTag and
	/// StopTrackVBloodUnitEvent logs only "StopTrackVBloodUnitEvent" in the fallback branch.
	/// </summary>
	private static readonly HashSet<string> _carrierTypes = new()
	{
		nameof(FromCharacter), nameof(NetworkEventType), nameof(SendNetworkEventTag), nameof(Simulate),
	};

	private static readonly Regex _buildTypes = new(@"Passive|Spell|Ability|Jewel|Slot|Equip", RegexOptions.Compiled);

	/// <summary>
	/// Stays null until the first EventName call fills it.
	/// </summary>
	private static Dictionary<int, string> _eventNames;

	public static void LogSentEvent(Entity entity)
	{
		// An entity without NetworkEventType is still logged, under a placeholder name.
		string eventName = entity.Has<NetworkEventType>()
			? EventName(entity.Read<NetworkEventType>().EventId)
			: "(no event type)";
		if (_quietEvents.Contains(eventName))
		{
			return;
		}

		string fields;
		if (entity.Has<ActivateVBloodAbilityEvent>())
		{
			ActivateVBloodAbilityEvent evt = entity.Read<ActivateVBloodAbilityEvent>();
			fields = $"AbilityGUID {Guid(evt.AbilityGUID.GuidHash)}, PrimarySlot {evt.PrimarySlot}";
		}
		else if (entity.Has<EquipSpellSchoolPassive>())
		{
			EquipSpellSchoolPassive evt = entity.Read<EquipSpellSchoolPassive>();
			fields = $"Passive {Guid(evt.Passive.GuidHash)}, Slot {evt.Slot}";
		}
		else if (entity.Has<UnEquipSpellSchoolPassive>())
		{
			fields = $"Slot {entity.Read<UnEquipSpellSchoolPassive>().Slot}";
		}
		else if (entity.Has<EquipItemEvent>())
		{
			EquipItemEvent evt = entity.Read<EquipItemEvent>();
			fields = $"SlotIndex {evt.SlotIndex}, IsCosmetic {evt.IsCosmetic}";
		}
		else
		{
			fields = string.Join(", ", ComponentNames(entity).Where(n => !_carrierTypes.Contains(n)));
		}

		Core.Log.LogInfo($"[diag] Sent {eventName}: {fields}");
	}

	public static void DumpCharacter(string reason)
	{
		EntityManager em = Core.EntityManager;
		Entity character = Core.LocalCharacter;
		StringBuilder sb = new($"{reason}:");

		if (character.Exists() && character.Has<AbilityGroupSlotBuffer>())
		{
			DynamicBuffer<AbilityGroupSlotBuffer> quickSlots = em.GetBuffer<AbilityGroupSlotBuffer>(character, true);
			sb.Append($"\n    AbilityGroupSlotBuffer [{quickSlots.Length}]");
			for (int i = 0; i < quickSlots.Length; i++)
			{
				sb.Append($"\n      #{i} base {Guid(quickSlots[i].BaseAbilityGroupOnSlot.GuidHash)}");
				// If the slot entity hasn't synced to the client, only the slot's base group is
				// printed.
				if (quickSlots[i].GroupSlotEntity.TryGetSyncedEntity(out Entity slotEntity) &&
					slotEntity.Exists() && slotEntity.Has<AbilityGroupSlot>())
				{
					AbilityGroupSlot data = slotEntity.Read<AbilityGroupSlot>();
					sb.Append($" | SlotId {data.SlotId}, group {Guid(data.GroupGuid._Value.GuidHash)}");
				}
				else
				{
					sb.Append(" | slot entity not synced");
				}
			}
		}
		else
		{
			sb.Append("\n    no AbilityGroupSlotBuffer on the character");
		}

		// The character and the user are checked the same way, because passive buffers may sit on
		// either one.
		foreach ((string label, Entity holder) in new[] { ("character", character), ("user", Core.LocalUser) })
		{
			if (!holder.Exists())
			{
				continue;
			}

			if (holder.Has<ActivePassivesBuffer>())
			{
				DynamicBuffer<ActivePassivesBuffer> actives = em.GetBuffer<ActivePassivesBuffer>(holder, true);
				sb.Append($"\n    {label} ActivePassivesBuffer [{actives.Length}]");
				for (int i = 0; i < actives.Length; i++)
				{
					sb.Append($"\n      #{i} {Guid(actives[i].PrefabGuid.GuidHash)}");
				}
			}

			if (holder.Has<UnlockedPassivesBuffer>())
			{
				sb.Append($"\n    {label} UnlockedPassivesBuffer [{em.GetBuffer<UnlockedPassivesBuffer>(holder, true).Length}]");
			}

			// Components on the holder whose names relate to passives, spells, abilities or slots.
			sb.Append($"\n    {label} components: {string.Join(", ", ComponentNames(holder).Where(n => _buildTypes.IsMatch(n)))}");
		}

		Core.Log.LogInfo($"[diag] {sb}");
	}

	/// <summary>
	/// Zero prints as "0" without a lookup. Known hashes print as "hash=name", and unknown ones
	/// print as the bare number.
	/// </summary>
	private static string Guid(int guid) =>
		guid == 0 ? "0"
		: PrefabNames.TryGet(guid, out string name) ? $"{guid}={name}"
		: guid.ToString();

	private static List<string> ComponentNames(Entity entity)
	{
		List<string> names = new();
		// The Temp allocation must be disposed, which is why the loop sits in try/finally.
		NativeArray<ComponentType> types = Core.EntityManager.GetComponentTypes(entity, Allocator.Temp);
		try
		{
			foreach (ComponentType type in types)
			{
				string name;
				// A failing or null managed-type lookup falls back to ToString, so every component
				// still gets a name.
				try
				{
					name = type.GetManagedType()?.Name ?? type.ToString();
				}
				catch
				{
					name = type.ToString();
				}

				names.Add(name);
			}
		}
		finally
		{
			types.Dispose();
		}

		return names;
	}

	private static string EventName(int id)
	{
		if (_eventNames == null)
		{
			_eventNames = new Dictionary<int, string>();
			foreach (System.Reflection.PropertyInfo prop in typeof(NetworkEvents).GetProperties(
				System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
			{
				if (prop.Name.StartsWith("EventId_", StringComparison.Ordinal) && prop.PropertyType == typeof(int))
				{
					try
					{
						// TryAdd keeps the first name when two properties share an id. A getter
						// that throws is skipped, so it can't stop the map from being built.
						_eventNames.TryAdd((int)prop.GetValue(null), prop.Name.Substring("EventId_".Length));
					}
					catch
					{
					}
				}
			}
		}

		// An unknown id prints as "event #<id>". That name never matches _quietEvents, so such
		// events are never silenced.
		return _eventNames.TryGetValue(id, out string name) ? name : $"event #{id}";
	}
}
