// Stand-in for Photon PUN and Realtime: one room in this process, with its players, the local player and the master client; views found by id. No networking.
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
    }
    public class Room
    {
        internal readonly List<Player> players = new List<Player>();
        internal Player master;
        private int nextActor = 1;
        public Room(string name) { Name = name; }
        public string Name { get; }
        /// <summary>Each join gets a new actor number, a rejoin too.</summary>
        public Player AddPlayer(string nickName, bool isLocal = false) { var p = new Player(nextActor++, nickName, isLocal); players.Add(p); if (master == null) master = p; return p; }
    }
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo { public PhotonMessageInfo(Player sender) { Sender = sender; } public Player Sender { get; } }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID; public Player Owner;
        public static PhotonView Find(int viewID) => Object.FindObjectsOfType(typeof(PhotonView)).Cast<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer => CurrentRoom?.players.FirstOrDefault(p => p.IsLocal);
        public static Player MasterClient => CurrentRoom?.master;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.players.OrderBy(p => p.ActorNumber).ToArray();
        public static void JoinRoom(Room room) { LeaveRoom(); CurrentRoom = room; }
        public static void LeaveRoom() { if (CurrentRoom != null) foreach (var p in CurrentRoom.players.ToArray()) Leave(p); CurrentRoom = null; }
        /// <summary>The master client disconnects a player: the player leaves the room and its views go with it.</summary>
        public static bool CloseConnection(Player player) { if (!IsMasterClient || player == null || player.IsLocal) return false; Leave(player); return true; }
        /// <summary>A player leaves: its views go with it, and the game lets go of what it held.</summary>
        public static void Leave(Player player)
        {
            CurrentRoom.players.Remove(player);
            foreach (PhotonView v in Object.FindObjectsOfType(typeof(PhotonView))) if (v.Owner == player) Object.Destroy(v.gameObject);
            foreach (PhysGrabObject o in Object.FindObjectsOfType(typeof(PhysGrabObject))) o.playerGrabbing.RemoveAll(g => !g);
        }
    }
}
