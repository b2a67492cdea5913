// The game session the console host plays: the room and its players, scenes, valuables and enemies, and the RPCs that Photon would dispatch (called by reflection, so Harmony's patches run). Methods take only plain types, so the host can run without loading the game's types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class World
    {
        private static readonly Dictionary<string, GameObject> valuables = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<GameObject> sceneObjects = new List<GameObject>();

        internal static void Reset() { PhotonNetwork.LeaveRoom(); Clear(); }

        internal static string Do(string command, string[] a)
        {
            switch (command)
            {
                case "host": { var room = new Room(a.FirstOrDefault() ?? "Room"); PhotonNetwork.JoinRoom(room); var me = Spawn(room.AddPlayer("Host", true), "76561190000000001"); return "Hosting room " + room.Name + " as " + me.NickName + " [" + me.ActorNumber + "]"; }
                case "client": { var room = new Room(a.FirstOrDefault() ?? "Room"); PhotonNetwork.JoinRoom(room); Spawn(room.AddPlayer("RoomHost"), "76561190000000002"); var me = Spawn(room.AddPlayer("You", true), "76561190000000003"); return "Joined room " + room.Name + " as " + me.NickName + " [" + me.ActorNumber + "]"; }
                case "disconnect": Reset(); SceneManager.LoadScene("Main Menu"); return "Left the room";
                case "join": { var p = Spawn(Room().AddPlayer(a[0]), a[1]); return p.NickName + " joined as actor " + p.ActorNumber; }
                case "leave": { var p = Player(a[0]); PhotonNetwork.Leave(p); return p.NickName + " left"; }
                case "level": Load("Level - " + (a.FirstOrDefault() ?? "Arctic")); return "Loaded " + SceneManager.GetActiveScene().name;
                case "lobby": Load("Lobby"); return "Loaded Lobby";
                case "valuable":
                    {
                        var go = Keep(new GameObject(a[0] + "(Clone)")); go.AddComponent<PhysGrabObject>(); go.AddComponent<PhysGrabObjectImpactDetector>();
                        go.AddComponent<ValuableObject>().dollarValueCurrent = float.Parse(a[1], CultureInfo.InvariantCulture); valuables[a[0]] = go; return a[0] + " placed, worth $" + a[1];
                    }
                case "enemy": { var go = Keep(new GameObject("Enemy")); go.AddComponent<Enemy>(); go.transform.position = new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), a.Length > 1 ? float.Parse(a[1], CultureInfo.InvariantCulture) : 0, a.Length > 2 ? float.Parse(a[2], CultureInfo.InvariantCulture) : 0); return "Enemy at " + string.Join(" ", a); }
                case "grab": Rpc(Valuable(a[1]).GetComponent<PhysGrabObject>(), "GrabPlayerAddRPC", View(Player(a[0])), Master()); return a[0] + " grabs " + a[1];
                case "drop": Rpc(Valuable(a[1]).GetComponent<PhysGrabObject>(), "GrabPlayerRemoveRPC", View(Player(a[0])), Master()); return a[0] + " drops " + a[1];
                case "hit":
                    {
                        var go = Valuable(a[0]); var detector = go.GetComponent<PhysGrabObjectImpactDetector>(); int from = Array.FindIndex(a, w => w == "from");
                        detector.valueLocked = a.Contains("unapplied");
                        // "from <player>" makes that player the sender, which Photon sets itself
                        // from whoever really sent the RPC; without it the master client is the
                        // sender, so SemiFunc.MasterOnlyRPC accepts the hit.
                        try { Rpc(detector, "BreakRPC", float.Parse(a[1], CultureInfo.InvariantCulture), go.transform.position, 1, true, from > 0 ? new PhotonMessageInfo(Player(a[from + 1])) : Master()); } finally { detector.valueLocked = false; }
                        return a[0] + " is now worth $" + go.GetComponent<ValuableObject>().dollarValueCurrent + (go.GetComponent<PhysGrabObject>().dead ? " (destroyed)" : "");
                    }
                case "phase": GameDirector.instance.currentState = (GameDirector.gameState)Enum.Parse(typeof(GameDirector.gameState), a[0], true); return "Round phase " + GameDirector.instance.currentState;
                default: throw new ArgumentException("Unknown command. " + GameHost.Help);
            }
        }

        private static Room Room() => PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("Not in a room.");
        private static Player Player(string who) => PhotonNetwork.PlayerList.FirstOrDefault(p => string.Equals(p.NickName, who, StringComparison.OrdinalIgnoreCase) || p.ActorNumber.ToString() == who) ?? throw new ArgumentException("No player " + who + " in the room.");
        private static GameObject Valuable(string name) { GameObject go; return valuables.TryGetValue(name, out go) && go ? go : throw new ArgumentException("No valuable " + name + " in this scene."); }
        private static PhotonMessageInfo Master() => new PhotonMessageInfo(PhotonNetwork.MasterClient);
        private static int View(Player player) => player.ActorNumber * 1000 + 1;
        private static GameObject Keep(GameObject go) { sceneObjects.Add(go); return go; }
        /// <summary>
        /// Photon would send the RPC over the network to each client it targets; here the method
        /// runs once, in this process, on the given component, called by reflection with the
        /// caller's PhotonMessageInfo as its last argument.
        /// </summary>
        private static void Rpc(Component target, string method, params object[] args) => target.GetType().GetMethod(method).Invoke(target, args);

        /// <summary>A player's avatar: its view, as Photon owns it, and its grabber.</summary>
        private static Player Spawn(Player player, string steamId)
        {
            var go = new GameObject("PlayerAvatar(Clone)"); var view = go.AddComponent<PhotonView>(); view.ViewID = View(player); view.Owner = player;
            var avatar = go.AddComponent<PlayerAvatar>(); avatar.steamID = steamId; avatar.playerName = player.NickName; avatar.photonView = view;
            go.AddComponent<PhysGrabber>().playerAvatar = avatar; return player;
        }

        /// <summary>A new scene: the old one's valuables, enemies and director go; players stay.</summary>
        private static void Load(string scene)
        {
            Clear(); SceneManager.LoadScene(scene);
            GameDirector.instance = Keep(new GameObject("GameDirector")).AddComponent<GameDirector>();
        }
        private static void Clear() { foreach (var go in sceneObjects) UnityEngine.Object.Destroy(go); sceneObjects.Clear(); valuables.Clear(); GameDirector.instance = null; }
    }
}
