/*
 * Stand-in for the game's smaller types: scenario configs and battle setup, slots and participants,
 * battle messages, stratagems and scriptable data, the scenario registry, the lobby start, the debug
 * command service, the RTS camera, the HUD view, selection, production and upgrade actors, enums and
 * Vectrics' vector. Plain state that the battle (Battle.cs) and the game (Game.cs) fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.Application;
using KingArt.BattleLib.Config;
using KingArt.BattleLib.Entities;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Players;
using KingArt.BattleLib.Timeline;
using KingArt.KaosClient.Public.Messages.Lobby;
using UnityEngine;
using L = Il2CppSystem.Collections.Generic;

namespace Vectrics { public struct Vector2D { public float X, Y; public bool IsVoid; } }

// The game's frame hook: the engine's loop calls Update, which steps the running battle.
namespace KingArt.GameLib { public class GameRunner : MonoBehaviour { void Update() => StandInGame.Service?._battle?.Frame(); } }

namespace KingArt.UI.Views { public class InGameHudView : MonoBehaviour { } }

// Readable names first: a value prints as its first name.
namespace KingArt.BattleLib.Entities { public enum EntityType { Unit, Squad, Vehicle, Aircraft, Ability, Building, Annihilator, SlaveEntity, Structure = Building } }

namespace KingArt.BattleLib.Entities.Control
{
    public class SelectionManager : Il2CppSystem.Object
    {
        public int _hoveredEntityId;
        public bool GetAnyHoveredEntity(out int entityId) => (entityId = _hoveredEntityId) > 0;
    }
}

namespace KingArt.BattleLib.Resources { public enum ResourceType { Requisition, Power, CommandPoints, WaaaghEnergy, DominionPoints } }

namespace KingArt.BattleLib.Statistic
{
    public enum StatisticType { ResourcesReceived, ResourcesSpent, EntitiesKilled, EntitiesLost, EntitiesProduced, DamageInflicted, StructuresDestroyed, ResearchUnlocked }
}

namespace KingArt.BattleLib.Config
{
    /// <summary>One value per faction under each of its names; the readable ones first, so they print.</summary>
    public enum Faction { SpaceMarine, Ork, Necron, AdeptusMechanicus, ImperialGuard, FACTION_SM = 0, FACTION_ORK, FACTION_NEC, FACTION_ADM, FACTION_IMPERIUM, Imperial = 4 }

    public class ScenarioConfig : Il2CppSystem.Object
    {
        public string Identifier;
        public BattleSlotsConfig _BattleSlotsConfig_k__BackingField;
        public L.List<TeamConfig> _TeamConfigs_k__BackingField;
        public BattleSlotsConfig BattleSlotsConfig => _BattleSlotsConfig_k__BackingField;
        public L.List<TeamConfig> TeamConfigs => _TeamConfigs_k__BackingField;
    }

    public class BattleSlotsConfig : Il2CppSystem.Object { public L.List<BattleSlotConfig> BattleSlotConfigs = new(); }
    public class BattleSlotConfig : Il2CppSystem.Object { public BattleSlotId BattleSlotId; public string DisplayName; public int ChosenTeam, AssignedPlayerId; }
    public class TeamConfig : Il2CppSystem.Object { public int TeamId; public string DisplayName; }

    /// <summary>Who plays in which slot and team, the local slot, and the battle they play.</summary>
    public class BattleSetup : Il2CppSystem.Object
    {
        public readonly BattleFile Battle;
        public readonly List<PlayerRec> Players;
        public readonly int LocalSlot;
        public BattleSetup(BattleFile battle, List<PlayerRec> players, int localSlot) { Battle = battle; Players = players; LocalSlot = localSlot; }
        public bool TryGetBattleSlotByID(BattleSlotId id, out PlayerRec player) => (player = Players.Find(p => p.Slot == (int)id)) != null;
    }
}

namespace KingArt.BattleLib.Factions
{
    public enum BattleSlotId { None, Slot1, Slot2, Spectator, Slot4 }

    public class BattleSlot : Il2CppSystem.Object { public BattleSlotId Id; public int TeamId; public Faction Faction; public string SubFactionId; }

    public class BattleParticipantSystem : Il2CppSystem.Object { public readonly Dictionary<int, Operator> Operators = new(); public Operator _LocalOperator_k__BackingField; }
}

namespace KingArt.BattleLib.Players { public class Operator : Il2CppSystem.Object { public int Id; public string PlayerName; public BattleSlot AssignedSlot; } }

namespace KingArt.BattleLib.Messages.Public
{
    public class ToggleFogOfWarMessage : Il2CppSystem.Object { public readonly bool Enabled; public ToggleFogOfWarMessage(bool enabled) => Enabled = enabled; }

    public class BattleSlotSwitchedMessage : Il2CppSystem.Object
    {
        public readonly BattleSlotId OldSlot, NewSlot;
        public BattleSlotSwitchedMessage(BattleSlotId oldSlot, BattleSlotId newSlot) { OldSlot = oldSlot; NewSlot = newSlot; }
    }

    public enum EntitySpawnedSource { Initial, Produced, Reinforce }
    public enum EntityRemovalType { Destroyed, Removed }

    public class EntitySpawnedMessage : Il2CppSystem.Object
    {
        public EntityType EntityType;
        public EntitySpawnedSource SpawnSource;
        public int EntityId;
        public BattleSlotId BattleSlotId;
        public string EntityIdentifier;
        public EntityRec Record;    // the rest: position, unit, health, armour, construction
    }

    public class EntityRemovedMessage : Il2CppSystem.Object
    {
        public EntityRemovalType RemovalType;
        public EntityType EntityType;
        public int EntityId, TopEntityId, AttackerEntityId;
        public BattleSlotId BattleSlotId, AttackerBattleSlotId;
        public string AttackerWeaponIdentifierOnDeath, AbilityDeathCauseIdentifier;
    }
}

namespace KingArt.Data
{
    /// <summary>Scriptable data by identifier; the battle fills the registry.</summary>
    public abstract class AbstractScriptableData<T> : Il2CppSystem.Object where T : class
    {
        public static readonly Dictionary<string, T> Registry = new();
        public static bool TryGetData(string identifier, out T data) => Registry.TryGetValue(identifier, out data);
    }
}

namespace KingArt.BattleLib.Stratagem
{
    public class StratagemData : KingArt.Data.AbstractScriptableData<StratagemData> { public string Icon; }
    public struct StratagemId { public int Value; }
    public enum StratagemState { Ready, Executing, OnCooldown }
    public enum StratagemStatus { Available, Unavailable }

    public class StratagemSystem : Il2CppSystem.Object
    {
        public readonly Dictionary<int, StratagemActor> _stratagems = new();
        public void FillBattleSlotStratagemsInto(BattleSlotId slot, L.List<StratagemId> into) { foreach (var s in _stratagems.Values) if (s.Slot == slot) into.Add(s.Id); }
        public StratagemActor GetStratagem(StratagemId id) => _stratagems.TryGetValue(id.Value, out var s) ? s : null;
    }

    public class StratagemActor : Il2CppSystem.Object
    {
        public StratagemId Id;
        public BattleSlotId Slot;
        public string Identifier;
        public float Cooldown, CurrentCooldown, Duration, _executeLeft;    // seconds of game time
        public int CommandPointsCost;
        public StratagemState State;
        public StratagemStatus Status;
        public int GetCommandPointsCost() => CommandPointsCost;

        internal void Advance(float seconds)
        {
            if (State == StratagemState.Executing && (_executeLeft -= seconds) <= 0) { State = StratagemState.OnCooldown; CurrentCooldown = Cooldown; }
            else if (State == StratagemState.OnCooldown && (CurrentCooldown -= seconds) <= 0) { State = StratagemState.Ready; CurrentCooldown = 0; }
        }
    }
}

namespace KingArt.BattleLib.Util
{
    /// <summary>The game's scenario configs by identifier, single and multiplayer, read from its scenarios folder.</summary>
    public static class BattleSerializationUtil
    {
        public static Newtonsoft.Json.JsonSerializerSettings SerializerSettings { get; } = new();
        static readonly Dictionary<string, ScenarioConfig> single = new(StringComparer.OrdinalIgnoreCase), multi = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Cached: the config read at the game's start, the same object each time; otherwise one read afresh from its file.</summary>
        public static ScenarioConfig LoadScenarioConfig(string name, bool isMultiplayer, bool cached)
            => !cached ? (files.TryGetValue(name ?? "", out var f) ? Read(f) : null)
                : (isMultiplayer ? multi : single).TryGetValue(name ?? "", out var c) ? c : null;

        static ScenarioConfig Read(string file) => (ScenarioConfig)Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(file), Il2CppType.Of<ScenarioConfig>(), SerializerSettings);

        /// <summary>Each file is read once per table, so the two tables hold separate objects.</summary>
        internal static void Load(string folder)
        {
            single.Clear(); multi.Clear(); files.Clear();
            if (!Directory.Exists(folder)) return;
            foreach (var f in Directory.GetFiles(folder, "*.json"))
                foreach (var table in new[] { single, multi })
                {
                    var c = Read(f);
                    table[c.Identifier ?? Path.GetFileNameWithoutExtension(f)] = c;
                    files[c.Identifier ?? Path.GetFileNameWithoutExtension(f)] = f;
                }
        }
    }
}

namespace KingArt.KaosClient.Public.Messages.Lobby
{
    public class LobbyGameStartRequestedMessage : Il2CppSystem.Object { public LobbyState FullLobbyState; }
    public class LobbyState : Il2CppSystem.Object { public List<LobbyUser> Users = new(); }
    public class LobbyUser : Il2CppSystem.Object { public string Name; public bool IsAi, IsLocal; public Dictionary<string, string> Properties = new(); }
}

namespace Code.GameSetup
{
    /// <summary>Starts the lobby's battle (_battle) with the users' BattleSlotId, Team (and Faction) properties.</summary>
    public class MultiplayerGameStartListener : Il2CppSystem.Object
    {
        public BattleFile _battle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMultiplayer(ScenarioConfig config, LobbyGameStartRequestedMessage msg)
        {
            var players = new List<PlayerRec>();
            int local = 0;
            foreach (var u in msg.FullLobbyState.Users)
            {
                string Prop(string k) => u.Properties.TryGetValue(k, out var v) ? v : null;
                int.TryParse(Prop("BattleSlotId"), out int slot);
                int.TryParse(Prop("Team"), out int team);
                var known = _battle.Players.Find(p => p.Slot == slot);
                players.Add(new PlayerRec
                {
                    Slot = slot, Team = team, Id = known?.Id ?? slot, Name = u.Name ?? known?.Name,
                    Faction = Prop("Faction") ?? known?.Faction, SubFaction = known?.SubFaction, Commander = known?.Commander,
                });
                if (u.IsLocal) local = slot;
            }
            var setup = new BattleSetup(_battle, players, local);
            StandInGame.Service.SetupClient(config, setup);
            StandInGame.Service.StartClient(config, setup);
        }
    }
}

namespace KingArt.DebugCommands.Internal.Services
{
    public abstract class DebugCommandProvider : Il2CppSystem.Object { public abstract void RegisterCommands(DebugCommandsService service); }

    public class DebugCommand : Il2CppSystem.Object
    {
        public string Name, Description;
        public readonly L.List<Il2CppSystem.Object> Arguments = new();
        public Action<string[]> _execute;

        public class DebugCommandArgument : Il2CppSystem.Object { public string Type, Name; }
    }

    public class DebugCommandsService : Il2CppSystem.Object
    {
        public readonly Dictionary<string, DebugCommand> _commands = new();
        public readonly L.List<Il2CppSystem.Object> _commandProviders = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterDebugCommands() { foreach (var p in _commandProviders) p.TryCast<DebugCommandProvider>()?.RegisterCommands(this); }

        /// <summary>Arguments as "type name", for instance "string path".</summary>
        public void AddCommand(string name, string description, Action<string[]> execute, params string[] arguments)
        {
            var c = new DebugCommand { Name = name, Description = description, _execute = execute };
            foreach (var a in arguments)
                c.Arguments.Add(new DebugCommand.DebugCommandArgument { Type = a.Split(' ')[0], Name = a.Split(' ')[1] });
            _commands[name] = c;
        }

        /// <summary>Each argument is an IL2CPP string.</summary>
        public void ExecuteCommand(string name, Il2CppReferenceArray<Il2CppSystem.Object> args)
        {
            if (!_commands.TryGetValue(name, out var c)) { StandInGame.Log("unknown debug command " + name); return; }
            var a = (args ?? new Il2CppReferenceArray<Il2CppSystem.Object>(0)).Select(o => IL2CPP.Il2CppStringToManaged(o.Pointer)).ToArray();
            if (a.Length < c.Arguments.Count) { StandInGame.Log($"{name} takes {c.Arguments.Count} arguments"); return; }
            c._execute(a);
        }
    }
}

namespace KingArt.RTSCamera.Internal
{
    public class CameraRecorder : Il2CppSystem.Object { public bool _IsPlayback_k__BackingField; public bool IsPlayback => _IsPlayback_k__BackingField; }

    public class CameraManager : Il2CppSystem.Object
    {
        public CameraRecorder _recoder = new();
        public bool _DisallowModifications_k__BackingField;
        public bool DisallowModifications => _DisallowModifications_k__BackingField;
        public Vector3 _focus;
        public BattleSlotId _localOperatorSlot;

        public void FocusOnPosition(Vector3 position, bool instant) => _focus = position;
        public void SetupLocalOperator(BattleSlotId slot) => _localOperatorSlot = slot;
    }
}

namespace KingArt.BattleLib.Actors.Production
{
    public class ProducerActor : Il2CppSystem.Object
    {
        public readonly Dictionary<int, ProductionProgressActor> _productionProgressIdToActorId = new();
        public bool HasProductionProgress() => _productionProgressIdToActorId.Count > 0;
        public List<ProductionProgressActor> ActiveProductionProgress() => _productionProgressIdToActorId.Values.Where(p => p.Active).ToList();
    }

    public class ProductionProgressActor : Il2CppSystem.Object { public string ProductionIdentifier; public float ProductionProgressNormalized; public bool Active; }
}

namespace KingArt.BattleLib.Public.Actors
{
    public class EntityUpgradesActor : Il2CppSystem.Object { public readonly Dictionary<int, UpgradeSlot> _upgradeSlotDictionary = new(); }

    public enum UpgradeSlotState { Empty, InProgress, Slotted }

    public class UpgradeSlot : Il2CppSystem.Object { public string SlottedUpgrade; public UpgradeSlotState SlotState; public UpgradeOptionActor UpgradeOptionActor; }

    public class UpgradeOptionActor : Il2CppSystem.Object { public string Identifier; }

    public class EntityResearchOptionsActor : Il2CppSystem.Object { public BattleSlotId _battleSlotId; public readonly List<ResearchOption> ResearchOptions = new(); }

    public class ResearchOption : Il2CppSystem.Object { public bool IsResearched; public string Identifier; }
}
