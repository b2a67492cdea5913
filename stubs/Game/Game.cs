// Stand-in for the game's own types (Assembly-CSharp) that the plugin reads by name: members as the plugin names them, doing their plain work; no game logic beyond that.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SemiFunc
{
    /// <summary>Level scenes are named "Level - ...".</summary>
    public static bool RunIsLevel() => SceneManager.GetActiveScene().name?.StartsWith("Level") == true;
    /// <summary>Accepts an RPC only when the master client sent it.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => info.Sender != null && info.Sender.IsMasterClient;
}

public class PlayerAvatar : MonoBehaviour { public string steamID = "", playerName = ""; public PhotonView photonView; }
public class PhysGrabber : MonoBehaviour { public PlayerAvatar playerAvatar; }
public class Enemy : MonoBehaviour { }
public class ValuableObject : MonoBehaviour { public float dollarValueCurrent; }

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool dead;
    public void GrabPlayerAddRPC(int photonViewID, PhotonMessageInfo _info)
    {
        var view = PhotonView.Find(photonViewID); var grabber = view ? view.GetComponent<PhysGrabber>() : null;
        if (SemiFunc.MasterOnlyRPC(_info) && grabber && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }
    public void GrabPlayerRemoveRPC(int photonViewID, PhotonMessageInfo _info)
    {
        var view = PhotonView.Find(photonViewID);
        if (SemiFunc.MasterOnlyRPC(_info) && view) playerGrabbing.Remove(view.GetComponent<PhysGrabber>());
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    /// <summary>While set, a hit is reported but the value is not lowered (as when the value is held elsewhere).</summary>
    public bool valueLocked;
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue, PhotonMessageInfo _info)
    {
        var physical = GetComponent<PhysGrabObject>(); var value = GetComponent<ValuableObject>();
        if (!SemiFunc.MasterOnlyRPC(_info) || !_loseValue || !value || physical.dead) return;
        if (!valueLocked) value.dollarValueCurrent = Math.Max(0f, value.dollarValueCurrent - valueLost);
        if (value.dollarValueCurrent <= 0) physical.dead = true;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Start, Main, Result, End, EndWait }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
}
