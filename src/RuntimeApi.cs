/*
 * Reaches the game's classes and Photon's network state only by reflection: Type finds a
 * namespace-qualified type in any loaded assembly, and Read, Call and Unique resolve its members
 * through Harmony's AccessTools. The other helpers chain these calls, as from an avatar through
 * photonView and Owner to an actor number. Nothing is cached, and a failed type or member lookup
 * throws rather than returning null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RentaLia
{
  /// <summary>Reads the game and Photon by type name, so the plugin builds without the game's assemblies. Anything missing throws.</summary>
  internal static class RuntimeApi
  {
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Assembly.GetType with false returns null on a miss, so the first assembly in the domain's
    /// list that defines the name wins, and a name found nowhere throws.
    /// </summary>
    internal static System.Type Type(string name) { return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null) ?? throw new TypeLoadException("Game type unavailable: " + name); }
    /// <summary>A Type target reads a static member; anything else an instance member. Fields are tried before properties.</summary>
    internal static object Read(object target, string member)
    {
      // A Type target leaves self null, which the reflection getters need for a static member; a
      // null target throws here at GetType.
      var type = target as System.Type ?? target.GetType(); var self = target is System.Type ? null : target;
      var field = AccessTools.Field(type, member); if (field != null) return field.GetValue(self);
      var property = AccessTools.Property(type, member); if (property != null) return property.GetValue(self, null);
      throw new MissingMemberException(type.Name, member);
    }
    private static object Call(string type, string method, params object[] args) { return (AccessTools.Method(Type(type), method) ?? throw new MissingMethodException(type, method)).Invoke(null, args); }
    internal static Component Get(Component component, string typeName) { return component.GetComponent(Type(typeName)); }
    internal static int Actor(object avatar)
    {
      // Each link tolerates null, so a missing avatar, view or owner gives actor 0 instead of
      // throwing.
      var view = avatar == null ? null : Read(avatar, "photonView"); var owner = view == null ? null : Read(view, "Owner");
      return owner == null ? 0 : Convert.ToInt32(Read(owner, "ActorNumber"));
    }
    internal static string Name(object avatar) { return Convert.ToString(Read(avatar, "playerName")); }
    /// <summary>
    /// A view id that finds nothing, or a destroyed view, fails Unity's bool check and gives null.
    /// </summary>
    internal static Component Grabber(int viewId) { var view = Call("Photon.Pun.PhotonView", "Find", viewId) as Component; return view ? Get(view, "PhysGrabber") : null; }
    internal static List<Component> Grabbers(Component physGrabObject) { return ((IEnumerable)Read(physGrabObject, "playerGrabbing")).OfType<Component>().ToList(); }
    internal static bool AcceptedMasterRpc(object info) { return (bool)Call("SemiFunc", "MasterOnlyRPC", info); }
    internal static bool Host() { return Convert.ToBoolean(Read(Type("Photon.Pun.PhotonNetwork"), "IsMasterClient")); }
    internal static bool InRoom() { return Convert.ToBoolean(Read(Type("Photon.Pun.PhotonNetwork"), "InRoom")); }
    internal static bool Level() { return (bool)Call("SemiFunc", "RunIsLevel"); }
    /// <summary>Room name and master actor; empty outside a room.</summary>
    internal static string SessionKey()
    {
      // Room "Room" with master actor 1 gives "Room:1", so the key changes when another player
      // becomes master.
      if (!InRoom()) return ""; var network = Type("Photon.Pun.PhotonNetwork");
      return Read(Read(network, "CurrentRoom"), "Name") + ":" + Read(Read(network, "MasterClient"), "ActorNumber");
    }
    internal static object[] Players() { return ((IEnumerable)Read(Type("Photon.Pun.PhotonNetwork"), "PlayerList")).Cast<object>().ToArray(); }
    /// <summary>Exactly one method of that name whose parameters begin with the given types, else throws.</summary>
    internal static MethodInfo Unique(string type, string method, System.Type[] leading)
    {
      // Leading parameter types must match exactly, while extra trailing parameters are allowed:
      // leading {int} accepts (int) and (int, bool) but not (long). Two matches throw just as none
      // do.
      var found = Type(type).GetMethods(All).Where(m => m.Name == method && m.GetParameters().Length >= leading.Length && leading.Select((t, i) => m.GetParameters()[i].ParameterType == t).All(same => same)).ToArray();
      if (found.Length != 1) throw new MissingMethodException(type + "." + method + " unavailable or ambiguous");
      return found[0];
    }
    /// <summary>
    /// Destroyed enemies fail the bool check and are skipped; a distance equal to the radius still
    /// counts as nearby.
    /// </summary>
    internal static bool EnemyNearby(Vector3 position, float radius) { return UnityEngine.Object.FindObjectsOfType(Type("Enemy")).OfType<Component>().Any(e => e && Vector3.Distance(e.transform.position, position) <= radius); }
  }
}
