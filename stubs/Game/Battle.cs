/*
 * Stand-in for the game's battle (KingArt.BattleLib): the battle view with its system actors, and a
 * battle that plays a battle file (BattleFile.cs) instead of simulating. The tick moves 16 a second
 * of game time times the time scale unless paused; events apply when their tick is reached, entities
 * come and go through the entity system's handlers. A live battle records its replay stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using KingArt.Application;
using KingArt.BattleLib.Actors;
using KingArt.BattleLib.Actors.Production;
using KingArt.BattleLib.Config;
using KingArt.BattleLib.Entities;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Messages.Public;
using KingArt.BattleLib.Players;
using KingArt.BattleLib.Public.Actors;
using KingArt.BattleLib.Resources;
using KingArt.BattleLib.Statistic;
using KingArt.BattleLib.Stratagem;
using KingArt.BattleLib.Timeline;
using KingArt.UI.Views;
using UnityEngine;
using Vectrics;

namespace KingArt.BattleLib;

public class BattleView : Il2CppSystem.Object
{
    public bool SystemActorsReady { get; internal set; }
    public int CurrentTick { get; internal set; }
    public EntitySystemActor EntitySystemActor { get; } = new();
    public UnitSystemActor UnitSystemActor { get; } = new();
    public CombatSystemActor CombatSystemActor { get; } = new();
    public ResourceSystemActor ResourceSystemActor { get; } = new();
    public VeterancySystemActor VeterancySystemActor { get; } = new();
    public UpgradeSystemActor UpgradeSystemActor { get; } = new();
    public SpatialSystemActor SpatialSystemActor { get; } = new();
    public StructureSystemActor StructureSystemActor { get; } = new();
    public ConquerSystemActor ConquerSystemActor { get; } = new();
    public StatisticSystemActor StatisticSystemActor { get; } = new();
    public ProductionSystemActor ProductionSystemActor { get; } = new();
    public ResearchSystemActor ResearchSystemActor { get; } = new();
    public BattleParticipantSystemActor BattleParticipantSystemActor { get; } = new();

    public int _LocalPlayerId_k__BackingField, _LocalPlayerTeamId_k__BackingField;
    public BattleSlotId _LocalPlayerBattleSlotId_k__BackingField;
    public int LocalPlayerId => _LocalPlayerId_k__BackingField;
    public int LocalPlayerTeamId => _LocalPlayerTeamId_k__BackingField;
    public BattleSlotId LocalPlayerBattleSlotId => _LocalPlayerBattleSlotId_k__BackingField;

    public bool _fogOfWar = true;
    public readonly List<Il2CppSystem.Object> _forwarded = new();
    int lastActor;

    public BattleView() => EntitySystemActor._battleView = this;

    public void ForwardMessage(ToggleFogOfWarMessage message) { _forwarded.Add(message); _fogOfWar = message.Enabled; }
    public void ForwardMessage(BattleSlotSwitchedMessage message) => _forwarded.Add(message);

    internal int NewActorId() => ++lastActor;

    /// <summary>An entity enters every system it takes part in.</summary>
    internal void Spawn(EntitySpawnedMessage m)
    {
        var r = m.Record;
        int id = m.EntityId, a = NewActorId();
        EntitySystemActor._entityIdToActorId[id] = a;
        EntitySystemActor._actors[a] = new EntityInfoActor { Type = m.EntityType, BattleSlotId = m.BattleSlotId, Identifier = m.EntityIdentifier, TopEntityId = r.Unit > 0 ? r.Unit : id };
        var pos = new Vector2D { X = r.X ?? 0, Y = r.Y ?? 0, IsVoid = r.X == null };
        if (r.X != null)
        {
            SpatialSystemActor._entityIdToActorId[id] = new SpatialModelActorId { Value = a = NewActorId() };
            SpatialSystemActor._models[a] = new SpatialModelActor { Position = pos };
        }
        var us = UnitSystemActor;
        if (m.EntityType == EntityType.Unit)
            us._unitActors[us._entityIdToUnitActorId[id] = NewActorId()] = new UnitActor { MaxMemberCount = r.Max, ArmorPenetration = r.Pen, _isInReserve = r.Reserve };
        if (r.Unit > 0 && us._entityIdToUnitActorId.TryGetValue(r.Unit, out var ua))
        {
            us._unitActors[ua].MemberIds.Add(id);
            (m.EntityType == EntityType.Vehicle ? us._vehicleEntityIdToUnitEntityId : us._modelEntityIdToUnitEntityId)[id] = r.Unit;
        }
        if (r.Hp > 0)
        {
            CombatSystemActor._entityIdToDamageModelId[id] = new DamageModelActorId { Value = a = NewActorId() };
            CombatSystemActor._damageModels[a] = new DamageModelActor
            {
                MaxHealth = r.Hp, CurrentHealth = r.Health ?? r.Hp, Armor = r.Armor, InvulnerabilitySave = r.Invuln, CurrentArmourOfContempt = r.Aoc, MaxArmourOfContempt = r.Aoc,
            };
        }
        if (r.Point) ConquerSystemActor._entityIdToActorId[id] = NewActorId();
        else if (m.EntityType == EntityType.Building)
        {
            StructureSystemActor._entityIdToStructureActorId[id] = new StructureActorId { Value = a = NewActorId() };
            StructureSystemActor._structures[a] = new StructureActor
            {
                BattleSlotId = m.BattleSlotId, Identifier = m.EntityIdentifier, Position = pos,
                ConstructionProgressNormalized = Math.Min(1f, r.Build ?? 1f), ConstructionActive = (r.Build ?? 1f) < 1f,
            };
        }
        if (r.Vet != null) SetVet(id, r.Vet);
    }

    /// <summary>An entity leaves every system.</summary>
    internal void Remove(int id)
    {
        if (EntitySystemActor._entityIdToActorId.Remove(id, out var a)) EntitySystemActor._actors.Remove(a);
        if (SpatialSystemActor._entityIdToActorId.Remove(id, out var s)) SpatialSystemActor._models.Remove(s.Value);
        if (UnitSystemActor._entityIdToUnitActorId.Remove(id, out var u)) UnitSystemActor._unitActors.Remove(u);
        UnitSystemActor._modelEntityIdToUnitEntityId.Remove(id);
        UnitSystemActor._vehicleEntityIdToUnitEntityId.Remove(id);
        foreach (var unit in UnitSystemActor._unitActors.Values) unit.MemberIds.Remove(id);
        if (CombatSystemActor._entityIdToDamageModelId.Remove(id, out var d)) CombatSystemActor._damageModels.Remove(d.Value);
        if (StructureSystemActor._entityIdToStructureActorId.Remove(id, out var st)) StructureSystemActor._structures.Remove(st.Value);
        ConquerSystemActor._entityIdToActorId.Remove(id);
        ProductionSystemActor._entityIdToActorId.Remove(id);
        UpgradeSystemActor._entityIdToUpgradeProgressActorId.Remove(id);
        UpgradeSystemActor._entityIdToUpgradesActor.Remove(id);
        ResearchSystemActor._entityIdToResearchOptionsActorId.Remove(id);
        ResearchSystemActor._entityIdToResearchProgressActor.Remove(id);
        VeterancySystemActor._actors.Remove(id);
    }

    internal void SetVet(int id, float[] v) => VeterancySystemActor._actors[id] = new VeterancyActor
    {
        CurrentLevel = (int)v[0], AccumulatedExperience = v.ElementAtOrDefault(1), MaxNextLevelExperience = v.ElementAtOrDefault(2), HasNextLevel = v.ElementAtOrDefault(2) > 0,
    };
}

public class NoosphereNetworkSystem : Il2CppSystem.Object
{
    public readonly Dictionary<BattleSlotId, int> _current = new(), _best = new();
    public int GetHighestCurrentNoosphereNetworkLevel(BattleSlotId slot) => _current.GetValueOrDefault(slot);
    public int GetHighestNoosphereNetworkLevelAchieved(BattleSlotId slot) => _best.GetValueOrDefault(slot);
}

/// <summary>One battle, live or watched; after it ends it stays the game's last match.</summary>
public class Battle : Il2CppSystem.Object
{
    public static StratagemSystem StratagemSystem { get; internal set; }
    public static NoosphereNetworkSystem NoosphereNetworkSystem { get; internal set; }

    internal readonly ServiceGame Game;
    internal readonly BattleView View = new();
    internal readonly ScenarioConfig Config;
    internal readonly BattleSetup Setup;
    internal readonly bool Replay;
    internal readonly GameObject Hud = new("InGameHud");
    internal readonly List<PlayerRec> Players = new();
    internal readonly List<EventRec> Events;
    internal readonly MemoryStream Stream = new();
    internal bool Running;
    int next, lastSecond, winner;
    float tick;

    BattleFile File => Setup.Battle;
    List<Operator> Operators => View.BattleParticipantSystemActor._battleParticipantSystem.Operators.Values.OrderBy(o => o.AssignedSlot.Id).ToList();

    internal Battle(ServiceGame game, ScenarioConfig config, BattleSetup setup, bool replay)
    {
        Game = game; Config = config; Setup = setup; Replay = replay;
        Events = File.Events.Where(e => e.T <= (File.SavedAt ?? int.MaxValue)).OrderBy(e => e.T).ToList();
        var slots = config.BattleSlotsConfig?.BattleSlotConfigs;
        var ps = View.BattleParticipantSystemActor._battleParticipantSystem;
        foreach (var p in setup.Players)
        {
            if (slots?.Count > 0 && !slots.Any(s => (int)s.BattleSlotId == p.Slot)) { StandInGame.Log($"{config.Identifier} has no slot {p.Slot}: {p.Name} left out"); continue; }
            Players.Add(p);
            int id = p.Id != 0 ? p.Id : p.Slot;
            ps.Operators[id] = new Operator
            {
                Id = id, PlayerName = p.Name,
                AssignedSlot = new BattleSlot { Id = (BattleSlotId)p.Slot, TeamId = p.Team, Faction = Enum.Parse<Faction>(p.Faction ?? "SpaceMarine", true), SubFactionId = p.SubFaction },
            };
        }
        var local = ps.Operators.Values.FirstOrDefault(o => (int)o.AssignedSlot.Id == setup.LocalSlot);
        ps._LocalOperator_k__BackingField = local;
        View._LocalPlayerId_k__BackingField = local?.Id ?? 0;
        View._LocalPlayerBattleSlotId_k__BackingField = (BattleSlotId)setup.LocalSlot;
        View._LocalPlayerTeamId_k__BackingField = local?.AssignedSlot.TeamId ?? 0;

        var cam = game._cameraManager;
        cam._recoder._IsPlayback_k__BackingField = cam._DisallowModifications_k__BackingField = replay;
        cam.SetupLocalOperator((BattleSlotId)setup.LocalSlot);
        var home = File.Entities.FirstOrDefault(e => e.Slot == setup.LocalSlot && e.X != null);
        cam.FocusOnPosition(new Vector3(home?.X ?? 0, 0, home?.Y ?? 0), true);

        StratagemSystem = new StratagemSystem();
        NoosphereNetworkSystem = new NoosphereNetworkSystem();
        foreach (var s in File.Stratagems)
        {
            int n = StratagemSystem._stratagems.Count + 1;
            StratagemSystem._stratagems[n] = new StratagemActor
            {
                Id = new StratagemId { Value = n }, Slot = (BattleSlotId)s.Slot, Identifier = s.Id, Cooldown = s.Cooldown, Duration = s.Duration,
                CommandPointsCost = s.Cost, Status = s.Hidden ? StratagemStatus.Unavailable : StratagemStatus.Available,
            };
            if (s.Icon != null) StratagemData.Registry[s.Id] = new StratagemData { Icon = s.Icon };
        }

        Hud.AddComponent<InGameHudView>();
        foreach (var n in new[] { "UnitBar", "EntityContextMenu", "ResourceBar", "LastStandModule", "MatchStateInfoModule", "InfoModule", "Minimap", "ChatModule" })
            new GameObject(n).transform.SetParent(Hud.transform);

        game.ScenarioConfig = config;
        game.BattleView = View;
        game._battle = this;
        game.IsBattleRunning = Running = true;
        foreach (var o in Operators) Record(2, (int)o.AssignedSlot.Id - 1, Encoding.UTF8.GetBytes(o.PlayerName ?? ""));
        foreach (var e in File.Entities) Spawn(e, EntitySpawnedSource.Initial);
        View.SystemActorsReady = true;
        StandInGame.Log($"{(replay ? "replay" : "battle")} started on {config.Identifier}: "
            + string.Join(", ", Operators.Select(o => $"{o.PlayerName} (slot {(int)o.AssignedSlot.Id}, team {o.AssignedSlot.TeamId}, {o.AssignedSlot.Faction})")));
        Due();
    }

    /// <summary>One frame of the engine's loop.</summary>
    internal void Frame()
    {
        var ts = Game._timescaleManager;
        if (!Running || ts.IsPaused) return;
        float seconds = Time.deltaTime * ts.PossibleTimeScales[ts.CurrentTimeIndex];
        View.CurrentTick = (int)(tick += 16f * seconds);
        foreach (var s in StratagemSystem._stratagems.Values) s.Advance(seconds);
        while (lastSecond + 16 <= View.CurrentTick) Record(1, 0, BitConverter.GetBytes(lastSecond += 16));
        Due();
        if (Running && Replay && next >= Events.Count && View.CurrentTick >= (File.SavedAt ?? 0)) End();
    }

    /// <summary>Each event due by now applies at its own tick, as the game steps its ticks one by one.</summary>
    void Due()
    {
        int now = View.CurrentTick;
        while (Running && next < Events.Count && Events[next].T <= now) { View.CurrentTick = Events[next].T; Apply(Events[next++]); }
        View.CurrentTick = now;
    }

    void Apply(EventRec e)
    {
        var info = View.EntitySystemActor.Info(e.Id);
        var slot = (BattleSlotId)e.Slot;
        bool done = e.Progress >= 1;
        switch (e.Do)
        {
            case "spawn":
                foreach (var r in e.E) Spawn(r, Enum.Parse<EntitySpawnedSource>(e.Source ?? "Produced", true));
                break;
            case "destroy" or "remove":
                Destroy(e.Id, e, e.Do == "remove" ? EntityRemovalType.Removed : EntityRemovalType.Destroyed);
                break;
            case "health":
                DamageModelActorId dm = default;
                if (View.CombatSystemActor.HasDamageModel(e.Id, ref dm)) View.CombatSystemActor.GetDamageModelActor(dm).CurrentHealth = e.Hp;
                break;
            case "resources":
                foreach (var kv in e.Res)
                {
                    var v = new float[4];
                    Array.Copy(kv.Value, v, Math.Min(4, kv.Value.Length));
                    View.ResourceSystemActor._resources[(slot, Enum.Parse<ResourceType>(kv.Key, true))] = v;
                }
                break;
            case "stats":
                foreach (var kv in e.Stats)
                {
                    var k = kv.Key.Split('.');
                    View.StatisticSystemActor._values[(Enum.Parse<StatisticType>(k[0], true), slot, k.Length > 1 ? Enum.Parse<ResourceType>(k[1], true) : null)] = kv.Value;
                }
                break;
            case "produce" when info != null:
                var queue = Get(View.ProductionSystemActor._entityIdToActorId, e.Id)._productionProgressIdToActorId;
                queue.Clear();
                for (int i = 0; i < (e.Queue?.Count ?? 0); i++)
                    queue[View.NewActorId()] = new ProductionProgressActor { ProductionIdentifier = e.Queue[i], Active = i == 0, ProductionProgressNormalized = i == 0 ? e.Progress : 0 };
                break;
            case "build" or "capture" when info != null:
                StructureActorId sid = default;
                var st = View.StructureSystemActor.IsStructure(e.Id, ref sid) ? View.StructureSystemActor.GetStructureActor(sid) : null;
                if (e.Do == "capture") { info.BattleSlotId = slot; if (st != null) st.BattleSlotId = slot; }
                else if (st != null) { st.ConstructionProgressNormalized = Math.Min(1f, e.Progress); st.ConstructionActive = e.Progress < 1f; }
                break;
            case "upgrade" when info != null:
                var slots = Get(View.UpgradeSystemActor._entityIdToUpgradesActor, e.Id)._upgradeSlotDictionary;
                var us = slots.Values.FirstOrDefault(s => s.UpgradeOptionActor.Identifier == e.Ident)
                    ?? (slots[slots.Count] = new UpgradeSlot { UpgradeOptionActor = new UpgradeOptionActor { Identifier = e.Ident } });
                us.SlotState = done ? UpgradeSlotState.Slotted : UpgradeSlotState.InProgress;
                us.SlottedUpgrade = done ? e.Ident : null;
                Progress(View.UpgradeSystemActor._entityIdToUpgradeProgressActorId, e.Id, a => a.UpgradeProgressActors, p => p.UpgradeIdentifier == e.Ident,
                    done ? null : new UpgradeProgressActor { UpgradeIdentifier = e.Ident, ProgressNormalized = e.Progress });
                break;
            case "research" when info != null:
                var opts = Get(View.ResearchSystemActor._entityIdToResearchOptionsActorId, e.Id);
                opts._battleSlotId = info.BattleSlotId;
                var o = opts.ResearchOptions.Find(x => x.Identifier == e.Ident);
                if (o == null) opts.ResearchOptions.Add(o = new ResearchOption { Identifier = e.Ident });
                o.IsResearched = done;
                Progress(View.ResearchSystemActor._entityIdToResearchProgressActor, e.Id, a => a.ResearchProgressActors, p => p.ResearchIdentifier == e.Ident,
                    done ? null : new ResearchProgressActor { ResearchIdentifier = e.Ident, _progress = e.Progress });
                break;
            case "stratagem":
                var sa = StratagemSystem._stratagems.Values.FirstOrDefault(s => s.Slot == slot && s.Identifier == e.Ident);
                if (sa == null) break;
                sa.State = StratagemState.Executing;
                sa._executeLeft = sa.Duration;
                Record(0x20, e.Slot - 1, Encoding.ASCII.GetBytes(e.Ident));
                break;
            case "noosphere":
                NoosphereNetworkSystem._current[slot] = e.Level;
                NoosphereNetworkSystem._best[slot] = Math.Max(e.Level, NoosphereNetworkSystem._best.GetValueOrDefault(slot));
                break;
            case "vet" when info != null:
                View.SetVet(e.Id, e.Vet);
                break;
            case "end":
                winner = e.Winner;
                foreach (var op in Operators) if (op.AssignedSlot.TeamId != e.Winner) Record(43, (int)op.AssignedSlot.Id - 1, Array.Empty<byte>());
                End();
                break;
        }
    }

    static V Get<V>(Dictionary<int, V> d, int key) where V : new() => d.TryGetValue(key, out var v) ? v : d[key] = new V();

    /// <summary>What runs on an entity: an item replaced by its new progress, or gone when done; an entity with none left drops out.</summary>
    static void Progress<A, P>(Dictionary<int, A> d, int id, Func<A, List<P>> items, Predicate<P> same, P now) where A : new()
    {
        var l = items(Get(d, id));
        l.RemoveAll(same);
        if (now != null) l.Add(now);
        if (l.Count == 0) d.Remove(id);
    }

    /// <summary>Through the entity system's handler; a model takes its unit's slot and identifier unless it names its own.</summary>
    void Spawn(EntityRec r, EntitySpawnedSource source)
    {
        var unit = View.EntitySystemActor.Info(r.Unit);
        var slot = (BattleSlotId)(r.Slot != 0 || unit == null ? r.Slot : (int)unit.BattleSlotId);
        var ident = r.Ident ?? unit?.Identifier;
        View.EntitySystemActor.HandleEntitySpawnedMessage(new EntitySpawnedMessage
        {
            EntityType = Enum.Parse<EntityType>(r.Type ?? "Squad", true), SpawnSource = source, EntityId = r.Id, BattleSlotId = slot, EntityIdentifier = ident, Record = r,
        });
        if (source == EntitySpawnedSource.Produced && r.Unit == 0 && slot > 0 && ident?.Length > 4) Record(0x35, (int)slot - 1, Encoding.ASCII.GetBytes(ident));
    }

    void Destroy(int id, EventRec e, EntityRemovalType how)
    {
        var es = View.EntitySystemActor;
        var info = es.Info(id);
        var us = View.UnitSystemActor;
        if (info == null) return;
        if (us._entityIdToUnitActorId.TryGetValue(id, out var ua))
            foreach (var m in us._unitActors[ua].MemberIds.ToArray()) Destroy(m, e, how);
        if (es.Info(id) == null) return;    // went with its last member
        es.HandleEntityRemovedMessage(new EntityRemovedMessage
        {
            RemovalType = how, EntityType = info.Type, EntityId = id, TopEntityId = info.TopEntityId, BattleSlotId = info.BattleSlotId,
            AttackerEntityId = e.By, AttackerBattleSlotId = e.BySlot != 0 ? (BattleSlotId)e.BySlot : es.Info(e.By)?.BattleSlotId ?? BattleSlotId.None,
            AttackerWeaponIdentifierOnDeath = e.Weapon, AbilityDeathCauseIdentifier = e.Ability,
        });
        if (info.TopEntityId != id && us._entityIdToUnitActorId.TryGetValue(info.TopEntityId, out ua) && us._unitActors[ua].MemberIds.Count == 0)
            Destroy(info.TopEntityId, e, how);
    }

    /// <summary>The view goes, and the HUD with it.</summary>
    internal void End()
    {
        if (!Running) return;
        Running = false;
        Record(1, 0, BitConverter.GetBytes(View.CurrentTick));
        View.SystemActorsReady = Game.IsBattleRunning = false;
        Game.BattleView = null;
        StratagemSystem = null;
        NoosphereNetworkSystem = null;
        UnityEngine.Object.Destroy(Hud);
        StandInGame.Log($"{(Replay ? "replay" : "battle")} ended at tick {View.CurrentTick}" + (winner != 0 ? $", team {winner} won" : ""));
    }

    /// <summary>A stream record: type, operator key, tick, four unread bytes, payload length, payload.</summary>
    void Record(byte type, int op, byte[] payload)
    {
        if (Replay) return;
        Stream.WriteByte(type);
        Stream.Write(BitConverter.GetBytes(op));
        Stream.Write(BitConverter.GetBytes(View.CurrentTick));
        Stream.Write(new byte[4]);
        Stream.WriteByte((byte)Math.Min(255, payload.Length));
        Stream.Write(payload, 0, Math.Min(255, payload.Length));
    }
}
