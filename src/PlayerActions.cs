/*
 * Checks and carries out a host's removal of a player through a separately loaded moderation
 * plugin reached by reflection. A PlayerActionRequest captures actor, SteamID, session and action
 * when the host selects someone. PlayerActionPolicy.Validate later compares that request with live
 * state and returns a message, or null when it passes, before PlayerModerationBridge.Execute runs.
 * LobbyBanList remembers banned IDs for one session scope and which actors have already been sent
 * a removal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;

namespace RentaLia
{
  internal enum PlayerAction { Kick, LobbyBan, PermanentBan }

  /// <summary>Typed removal request captured when the host selects a player.</summary>
  internal sealed class PlayerActionRequest
  {
    /// <summary>
    /// Fields are readonly, so the request keeps the selection-time values that Validate compares
    /// with the current state.
    /// </summary>
    internal readonly int Actor; internal readonly string SteamId, Session, Name; internal readonly PlayerAction Action;
    internal PlayerActionRequest(int actor, string steamId, string session, string name, PlayerAction action) { Actor = actor; SteamId = steamId; Session = session; Name = name; Action = action; }
  }

  /// <summary>The current host must match lobby session, actor and SteamID64; the local player cannot be targeted.</summary>
  internal static class PlayerActionPolicy
  {
    /// <summary>
    /// Maps each action to the text that the plugin's Remove method takes; an undefined enum value
    /// throws.
    /// </summary>
    internal static string NativeAction(PlayerAction action) { switch (action) { case PlayerAction.Kick: return "kick"; case PlayerAction.LobbyBan: return "ban"; case PlayerAction.PermanentBan: return "block"; default: throw new ArgumentOutOfRangeException("action"); } }
    internal static string Validate(PlayerActionRequest request, bool host, string session, int actor, string steamId, bool local)
    {
      // Checks run in order and the first failure's message is returned; null means every check
      // passed.
      if (!host) return "Only the current host can remove players."; if (request == null || request.Actor <= 0 || actor != request.Actor) return "That player has left."; if (local) return "You cannot remove yourself.";
      // Both session and SteamID must equal the selection-time values, which catches a lobby or
      // host change and an actor number now used by someone else.
      if (string.IsNullOrEmpty(session) || request.Session != session) return "Lobby or host changed. Select the player again."; if (!PlayerHistory.ValidId(request.SteamId) || request.SteamId != steamId) return "Player identity changed or is unavailable."; if (!Enum.IsDefined(typeof(PlayerAction), request.Action)) return "Unknown action."; return null;
    }
  }

  /// <summary>Ban list scoped to one lobby session; cleared whenever the scope changes.</summary>
  internal sealed class LobbyBanList
  {
    private readonly HashSet<string> ids = new HashSet<string>();
    private readonly HashSet<int> sent = new HashSet<int>();
    private string scope = "";
    /// <summary>
    /// Switching to a different scope empties both sets, while setting the same scope again keeps
    /// them.
    /// </summary>
    internal void SetScope(string value) { if (scope == value) return; scope = value; ids.Clear(); sent.Clear(); }
    internal bool Any => ids.Count > 0;
    /// <summary>
    /// IDs are ignored while the scope is empty or when the ID fails ValidId.
    /// </summary>
    internal void Add(string id) { if (!string.IsNullOrEmpty(scope) && PlayerHistory.ValidId(id)) ids.Add(id); }
    /// <summary>
    /// True at most once per actor until the scope changes: after MarkSent the same actor is not
    /// reported again, though a different actor with the same ID would be.
    /// </summary>
    internal bool ShouldRemove(string id, int actor) { return actor > 0 && ids.Contains(id) && !sent.Contains(actor); }
    internal void MarkSent(int actor) { sent.Add(actor); }
  }

  /// <summary>Optional reflection bridge to the separately installed moderation plugin; throws if it is missing or incompatible.</summary>
  internal sealed class PlayerModerationBridge
  {
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private readonly MethodInfo steamId, canTarget, remove, onBlockList, expiry;
    internal PlayerModerationBridge()
    {
      // Every method is resolved up front, so a missing plugin, type or signature throws here
      // rather than at use; GetType with true throws when a type is absent.
      PluginInfo moderation; var modules = Bootstrap.Chainloader.PluginInfos;
      if (!modules.TryGetValue("ricketywrecked.repo.latejoinplus", out moderation) || !moderation.Instance) throw new InvalidOperationException("MurphysLavv moderation menu is not loaded.");
      var api = moderation.Instance.GetType().Assembly;
      var guard = api.GetType("LateJoinPlus.Guard.Guard", true); var hub = api.GetType("LateJoinPlus.Moderation.Hub", true);
      steamId = Method(guard, "SteamIdOf", typeof(string), typeof(int));
      // CanTarget and Remove return failure text through a trailing out string, which reflection
      // matches as a by-ref string parameter.
      canTarget = Method(hub, "CanTarget", typeof(bool), typeof(int), typeof(string).MakeByRefType());
      remove = Method(hub, "Remove", typeof(bool), typeof(int), typeof(string), typeof(int), typeof(string).MakeByRefType());
      onBlockList = Method(guard, "OnBlockList", typeof(bool), typeof(string));
      expiry = Method(api.GetType("LateJoinPlus.Moderation.BlockExpiry", true), "Until", typeof(long), typeof(string));
    }
    private static MethodInfo Method(Type type, string name, Type result, params Type[] args)
    {
      // Matching is static-only, public or non-public, on exact parameter types, and the return
      // type must also match exactly.
      var m = type.GetMethod(name, Flags, null, args, null);
      if (m == null || m.ReturnType != result) throw new MissingMethodException("MurphysLavv moderation API is incompatible: " + name);
      return m;
    }
    /// <summary>
    /// Counts as permanently blocked only when the plugin reports the ID on its block list and its
    /// Until value is 0.
    /// </summary>
    internal bool PermanentlyBlocked(string id) { return PlayerHistory.ValidId(id) && (bool)onBlockList.Invoke(null, new object[]{id}) && (long)expiry.Invoke(null, new object[]{id}) == 0; }
    internal string Identity(int actor) { return Convert.ToString(steamId.Invoke(null, new object[]{actor})); }
    /// <summary>
    /// Reflection writes the out value back into args[1], which is read only when CanTarget
    /// returned false.
    /// </summary>
    internal string TargetReason(int actor) { var args = new object[] { actor, null }; return (bool)canTarget.Invoke(null, args) ? null : Convert.ToString(args[1]); }
    internal string Execute(PlayerActionRequest request)
    {
      // The third argument is passed as 0, and the fourth slot receives the plugin's failure
      // message.
      var args = new object[] { request.Actor, PlayerActionPolicy.NativeAction(request.Action), 0, null };
      if (!(bool)remove.Invoke(null, args)) return "Action failed: " + Convert.ToString(args[3]);
      // For a permanent ban the block list is checked after removal; if that check fails, the
      // message still says that removal was sent.
      if (request.Action == PlayerAction.PermanentBan && !PermanentlyBlocked(request.SteamId)) return "Removal sent, but permanent block could not be verified. Check Blocked players.";
      return request.Name + ": " + (request.Action == PlayerAction.Kick ? "kick sent." : request.Action == PlayerAction.LobbyBan ? "lobby ban sent." : "permanent block saved; removal sent.");
    }
  }
}
