/*
 * Stand-in for the game's battle system actors (KingArt.BattleLib.Actors): per system, entity ids to
 * actors (or actor ids) and the actors' state. The battle view's Spawn and Remove (Battle.cs), run by
 * the entity system's message handlers, fill and empty them; the battle's events change the rest.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KingArt.BattleLib.Actors.Production;
using KingArt.BattleLib.Entities;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Messages.Public;
using KingArt.BattleLib.Resources;
using KingArt.BattleLib.Statistic;
using Vectrics;

namespace KingArt.BattleLib.Actors;

public class EntitySystemActor : Il2CppSystem.Object
{
    public BattleView _battleView;
    public readonly Dictionary<int, int> _entityIdToActorId = new();
    public readonly Dictionary<int, EntityInfoActor> _actors = new();

    public EntityInfoActor GetEntityInfoActor(int actorId) => _actors.TryGetValue(actorId, out var a) ? a : null;
    public bool IsTopEntity(int entityId) => Info(entityId)?.TopEntityId == entityId;
    internal EntityInfoActor Info(int entityId) => _entityIdToActorId.TryGetValue(entityId, out var a) ? _actors[a] : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleEntitySpawnedMessage(EntitySpawnedMessage message) => _battleView.Spawn(message);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleEntityRemovedMessage(EntityRemovedMessage message) => _battleView.Remove(message.EntityId);
}

public class EntityInfoActor : Il2CppSystem.Object
{
    public EntityType Type;
    public BattleSlotId BattleSlotId;
    public string Identifier;
    public int TopEntityId;    // a model's or vehicle's unit; a top entity itself
}

public class UnitSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, int> _entityIdToUnitActorId = new(), _modelEntityIdToUnitEntityId = new(), _vehicleEntityIdToUnitEntityId = new();
    public readonly Dictionary<int, UnitActor> _unitActors = new();

    public UnitActor GetUnitActor(int actorId) => _unitActors.TryGetValue(actorId, out var u) ? u : null;

    /// <summary>The unit of a model or vehicle, or the unit itself.</summary>
    public bool TryGetUnitEntityId(int entityId, out int unitEntityId)
    {
        if (_modelEntityIdToUnitEntityId.TryGetValue(entityId, out unitEntityId) || _vehicleEntityIdToUnitEntityId.TryGetValue(entityId, out unitEntityId)) return true;
        unitEntityId = _entityIdToUnitActorId.ContainsKey(entityId) ? entityId : 0;
        return unitEntityId != 0;
    }
}

public class UnitActor : Il2CppSystem.Object
{
    public readonly List<int> MemberIds = new();
    public int MaxMemberCount;
    public bool _isInReserve;
    public float ArmorPenetration;
    public string ActiveState = "Idle";
    public int ModelCount => MemberIds.Count;
}

public struct DamageModelActorId { public int Value; }

public class CombatSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, DamageModelActorId> _entityIdToDamageModelId = new();
    public readonly Dictionary<int, DamageModelActor> _damageModels = new();

    public bool HasDamageModel(int entityId, ref DamageModelActorId id) { bool has = _entityIdToDamageModelId.TryGetValue(entityId, out var d); if (has) id = d; return has; }
    public DamageModelActor GetDamageModelActor(DamageModelActorId id) => _damageModels.TryGetValue(id.Value, out var m) ? m : null;
}

public class DamageModelActor : Il2CppSystem.Object { public float CurrentHealth, MaxHealth, Armor, InvulnerabilitySave, CurrentArmourOfContempt, MaxArmourOfContempt; }

public class ResourceSystemActor : Il2CppSystem.Object
{
    /// <summary>Per slot and resource: amount, limit, gross and net income per second.</summary>
    public readonly Dictionary<(BattleSlotId, ResourceType), float[]> _resources = new();
    float Get(BattleSlotId s, ResourceType t, int i) => _resources.TryGetValue((s, t), out var v) ? v[i] : 0f;
    public float GetResource(BattleSlotId slot, ResourceType type) => Get(slot, type, 0);
    public float GetResourceLimit(BattleSlotId slot, ResourceType type) => Get(slot, type, 1);
    public float GetResourceGrossIncomePerSecond(BattleSlotId slot, ResourceType type) => Get(slot, type, 2);
    public float GetResourceNetIncomePerSecond(BattleSlotId slot, ResourceType type) => Get(slot, type, 3);
}

public class StatisticSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<(StatisticType, BattleSlotId, ResourceType?), float> _values = new();
    public float GetStatistic(StatisticType type, BattleSlotId slot, ResourceType resource) => _values.GetValueOrDefault((type, slot, resource));
    public float GetStatistic(StatisticType type, BattleSlotId slot) => _values.GetValueOrDefault((type, slot, null));
}

public class VeterancySystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, VeterancyActor> _actors = new();
    public bool TryGetActor(int entityId, ref VeterancyActor actor) => _actors.TryGetValue(entityId, out actor);
}

public class VeterancyActor : Il2CppSystem.Object { public int CurrentLevel; public float AccumulatedExperience, MaxNextLevelExperience; public bool HasNextLevel; }

public struct SpatialModelActorId { public int Value; }

public class SpatialSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, SpatialModelActorId> _entityIdToActorId = new();
    public readonly Dictionary<int, SpatialModelActor> _models = new();
    public SpatialModelActor GetSpatialModelActor(SpatialModelActorId id) => _models.TryGetValue(id.Value, out var m) ? m : null;
}

public class SpatialModelActor : Il2CppSystem.Object { public Vector2D Position; }

public struct StructureActorId { public int Value; }

public class StructureSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, StructureActorId> _entityIdToStructureActorId = new();
    public readonly Dictionary<int, StructureActor> _structures = new();

    public bool IsStructure(int entityId, ref StructureActorId id) { bool has = _entityIdToStructureActorId.TryGetValue(entityId, out var s); if (has) id = s; return has; }
    public StructureActor GetStructureActor(StructureActorId id) => _structures.TryGetValue(id.Value, out var s) ? s : null;
}

public class StructureActor : Il2CppSystem.Object
{
    public BattleSlotId BattleSlotId;
    public string Identifier;
    public Vector2D Position;
    public bool ConstructionActive;
    public float ConstructionProgressNormalized;
}

/// <summary>Capture points, by entity; the owner is the entity's slot.</summary>
public class ConquerSystemActor : Il2CppSystem.Object { public readonly Dictionary<int, int> _entityIdToActorId = new(); }

public class ProductionSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, ProducerActor> _entityIdToActorId = new();
    public ProducerActor GetProducerActor(int entityId) => _entityIdToActorId.TryGetValue(entityId, out var p) ? p : null;
}

public class UpgradeSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, EntityUpgradeProgressActor> _entityIdToUpgradeProgressActorId = new();
    public readonly Dictionary<int, Public.Actors.EntityUpgradesActor> _entityIdToUpgradesActor = new();
    public bool TryGetUpgradeProgressActor(int entityId, ref EntityUpgradeProgressActor actor) => _entityIdToUpgradeProgressActorId.TryGetValue(entityId, out actor);
    public bool TryGetUpgradeOptionsActor(int entityId, ref Public.Actors.EntityUpgradesActor actor) => _entityIdToUpgradesActor.TryGetValue(entityId, out actor);
}

public class EntityUpgradeProgressActor : Il2CppSystem.Object { public readonly List<UpgradeProgressActor> UpgradeProgressActors = new(); }
public class UpgradeProgressActor : Il2CppSystem.Object { public string UpgradeIdentifier; public float ProgressNormalized; }

public class ResearchSystemActor : Il2CppSystem.Object
{
    public readonly Dictionary<int, Public.Actors.EntityResearchOptionsActor> _entityIdToResearchOptionsActorId = new();
    public readonly Dictionary<int, EntityResearchProgressActor> _entityIdToResearchProgressActor = new();
    public bool TryGetResearchOptionsActor(int entityId, ref Public.Actors.EntityResearchOptionsActor actor) => _entityIdToResearchOptionsActorId.TryGetValue(entityId, out actor);
    public bool TryGetResearchProgressActor(int entityId, ref EntityResearchProgressActor actor) => _entityIdToResearchProgressActor.TryGetValue(entityId, out actor);
}

public class EntityResearchProgressActor : Il2CppSystem.Object { public readonly List<ResearchProgressActor> ResearchProgressActors = new(); }

public class ResearchProgressActor : Il2CppSystem.Object { public string ResearchIdentifier; public float _progress; public float GetProgressNormalized() => _progress; }

public class BattleParticipantSystemActor : Il2CppSystem.Object { public readonly BattleParticipantSystem _battleParticipantSystem = new(); }
