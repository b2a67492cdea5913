// Stand-in for the separately installed moderation plugin (GUID ricketywrecked.repo.latejoinplus): the calls the plugin binds by reflection. Removal really takes the player out of the room; blocks are kept in a file beside its config.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus
{
    [BepInPlugin("ricketywrecked.repo.latejoinplus", "LateJoinPlus", "1.0.0")]
    public sealed class LateJoinPlusPlugin : BaseUnityPlugin
    {
        private void Awake() { Moderation.BlockExpiry.Load(Path.Combine(Paths.ConfigPath, "LateJoinPlus", "blocked.txt")); Logger.LogInfo("Moderation menu loaded."); }
    }
}

namespace LateJoinPlus.Guard
{
    public static class Guard
    {
        /// <summary>The Steam ID the player's avatar reports; empty when none.</summary>
        public static string SteamIdOf(int actor) => UnityEngine.Object.FindObjectsOfType(typeof(PlayerAvatar)).Cast<PlayerAvatar>().FirstOrDefault(a => a.photonView && a.photonView.Owner?.ActorNumber == actor)?.steamID ?? "";
        /// <summary>Blocked now: permanently, or until a time not yet reached.</summary>
        public static bool OnBlockList(string id) { long until = Moderation.BlockExpiry.Until(id); return until == 0 || until > DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
    }
}

namespace LateJoinPlus.Moderation
{
    public static class Hub
    {
        public static bool CanTarget(int actor, out string reason)
        {
            var player = PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == actor);
            reason = !PhotonNetwork.IsMasterClient ? "Only the host can moderate." : player == null ? "Player is not in the lobby." : player.IsLocal ? "You cannot target yourself." : null;
            return reason == null;
        }
        /// <summary>action is "kick", "ban" or "block"; a block lasts the given minutes, 0 for ever.</summary>
        public static bool Remove(int actor, string action, int minutes, out string message)
        {
            if (!CanTarget(actor, out message)) return false;
            if (action != "kick" && action != "ban" && action != "block") { message = "Unknown action: " + action; return false; }
            var player = PhotonNetwork.PlayerList.First(p => p.ActorNumber == actor);
            if (action == "block") BlockExpiry.Block(Guard.Guard.SteamIdOf(actor), minutes <= 0 ? 0 : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + minutes * 60L);
            if (!PhotonNetwork.CloseConnection(player)) { message = "Disconnect refused."; return false; }
            message = player.NickName + " removed (" + action + ").";
            return true;
        }
    }

    public static class BlockExpiry
    {
        private static readonly Dictionary<string, long> blocks = new Dictionary<string, long>();
        private static string file;
        /// <summary>Unix seconds the block ends, 0 for a permanent block, -1 when not blocked.</summary>
        public static long Until(string id) { long until; return id != null && blocks.TryGetValue(id, out until) ? until : -1; }
        internal static void Load(string path)
        {
            file = path; blocks.Clear();
            if (File.Exists(path)) foreach (var row in File.ReadAllLines(path).Select(l => l.Split('\t')).Where(r => r.Length == 2)) blocks[row[0]] = long.Parse(row[1]);
        }
        internal static void Block(string id, long until)
        {
            if (string.IsNullOrEmpty(id)) return; blocks[id] = until;
            Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllLines(file, blocks.Select(b => b.Key + "\t" + b.Value));
        }
    }
}
