// Stand-in for the helper API library (R2API and its Networking, Networking.Interfaces and Utils
// namespaces): language tokens, extra difficulties, net messages delivered in-process, director stage
// settings, modded proc types and the stat-coefficient hook, each wired to the game stand-in.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string token, string text) => Language.strings[token] = text;
    }

    public static class DifficultyAPI
    {
        public static DifficultyIndex AddDifficulty(DifficultyDef def) => DifficultyCatalog.Add(def);
    }

    public static class DirectorAPI
    {
        public sealed class StageSettings { public int SceneDirectorMonsterCredits; }
        public sealed class StageInfo { public string ToInternalStageName() => stageName; internal string stageName; }

        /// <summary>Runs at each stage's start, before the scene director spends its credits.</summary>
        public static event Action<StageSettings, StageInfo> StageSettingsActions;

        static DirectorAPI()
        {
            SceneDirector.onPrePopulateSceneServer += director =>
            {
                var settings = new StageSettings { SceneDirectorMonsterCredits = director.monsterCredit };
                StageSettingsActions?.Invoke(settings, new StageInfo { stageName = SceneInfo.instance ? SceneInfo.instance.sceneDef.baseSceneName : "" });
                director.monsterCredit = settings.SceneDirectorMonsterCredits;
            };
        }

        /// <summary>True for the stage's own combat directors, which live beside its scene director.</summary>
        public static bool IsStageCombatDirector(CombatDirector director) => director && director.GetComponent<SceneDirector>();
    }

    public struct ModdedProcType { internal int index; }

    public static class ProcTypeAPI
    {
        private static int reserved;
        public static ModdedProcType ReserveProcType() => new ModdedProcType { index = reserved++ };
        public static void AddModdedProc(ref ProcChainMask mask, ModdedProcType type) => mask.moddedMask |= 1UL << type.index;
        public static bool HasModdedProc(ProcChainMask mask, ModdedProcType type) => (mask.moddedMask & (1UL << type.index)) != 0;
    }

    public static class RecalculateStatsAPI
    {
        public sealed class StatHookEventArgs { public float critAdd, moveSpeedMultAdd; }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        /// <summary>Runs inside CharacterBody.RecalculateStats.</summary>
        public static event StatHookEventHandler GetStatCoefficients;

        static RecalculateStatsAPI()
        {
            CharacterBody.onRecalculateStats += body =>
            {
                var args = new StatHookEventArgs();
                GetStatCoefficients?.Invoke(body, args);
                body.crit += args.critAdd;
                body.moveSpeed *= 1f + args.moveSpeedMultAdd;
            };
        }
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();
        /// <summary>Clients in other processes, played here by delivering with NetworkServer.active false.</summary>
        public static int RemoteClients;

        public static void RegisterMessageType<T>() where T : INetMessage, new() => registered.Add(typeof(T));

        /// <summary>Serialises the message and gives each client a fresh copy read from those bytes.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            // The destination argument is never read, so every send reaches the host and each
            // remote client, server-bound messages included, unlike R2API, which delivers a
            // message only to the destinations named.
            Type type = message.GetType();
            if (!registered.Contains(type)) throw new InvalidOperationException("Unregistered message " + type);
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            bool host = NetworkServer.active;
            try
            {
                for (int client = 0; client <= RemoteClients; client++)
                {
                    // Client 0 is the host's own; the others are remote.
                    NetworkServer.active = host && client == 0;
                    var copy = (INetMessage)Activator.CreateInstance(type);
                    copy.Deserialize(new NetworkReader(bytes));
                    copy.OnReceived();
                }
            }
            finally { NetworkServer.active = host; }
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}
