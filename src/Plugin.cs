/*
 * Observes valuables in a multiplayer level by patching three physics-object RPC methods with
 * Harmony: grab added, grab removed and BreakRPC. Each verified value loss is credited to a sole
 * holder or to a recent releaser and passed to a BehaviorModel, which may return a strike. Update
 * drives the per-frame work. It resets state when the scene, session or observation eligibility
 * changes, refreshes the roster once a second, closes holds the hooks missed, links actors to
 * reported Steam IDs and turns queued notices into timed toasts. OnGUI draws a scalable tabbed
 * window and a player-options panel for host kick and ban requests. A local history file and
 * per-round text reports under the BepInEx config folder keep findings between sessions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RentaLia {
/// <summary>
/// Only a soft dependency, so the plugin still loads without the named plugin. The static instance
/// field below is how the static Harmony hooks reach the plugin's state.
/// </summary>
[BepInDependency("ricketywrecked.repo.latejoinplus", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(Guid, "RentaLia", "0.21.1")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the BepInEx plugin id and as the Harmony id, so UnpatchSelf in OnDestroy
    /// removes only the patches made under this id.
    /// </summary>
    public const string Guid = "selvolor.repo.hostmonitor";
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this object; every
    /// static hook returns at once while it is null.
    /// </summary>
    private static Plugin instance;
    private Harmony harmony;
    private readonly PlayerHistory playerHistory = new PlayerHistory();
    /// <summary>
    /// Maps an actor number to the steamID read from that actor's avatar. It is cleared on every
    /// reset, and an actor that reports two different IDs is moved to identityConflicts and not
    /// linked again until the next reset.
    /// </summary>
    private readonly Dictionary<int,string> actorIdentities = new Dictionary<int,string>();
    private readonly HashSet<int> identityConflicts = new HashSet<int>();
    /// <summary>
    /// Steam IDs already announced as having prior history. It is cleared when the session key
    /// changes, so each ID is announced at most once per session.
    /// </summary>
    private readonly HashSet<string> historyNotified = new HashSet<string>();
    private string historyStatus = "History not loaded";
    /// <summary>
    /// A fresh GUID in "N" form, made in Update each time the session key changes and passed with
    /// every history record so records group by observation session.
    /// </summary>
    private string historySession = "";
    /// <summary>
    /// A Steam ID picked from the saved-profile list. When non-empty it overrides the selected
    /// actor on the History tab, so profiles of absent players can be viewed.
    /// </summary>
    private string historyProfile = "";
    private string historyPath;
    /// <summary>
    /// Time.unscaledTime deadlines: saves are throttled to one per ten seconds and identity scans
    /// to one per three seconds.
    /// </summary>
    private float nextHistorySave;
    private float nextIdentityRead;
    /// <summary>
    /// Counts attributed incidents that could not be written to history because their actor had no
    /// linked identity.
    /// </summary>
    private int historySkipped;
    private ConfigEntry<KeyboardShortcut> toggle;
    private ConfigEntry<bool> monitoringEnabled, recordHistory, allowClientObservation;
    private bool isHost;
    /// <summary>
    /// Tracking and threshold settings; Update copies the thresholds into the model every frame, so
    /// edits made while running take effect at once.
    /// </summary>
    private ConfigEntry<float> releaseSeconds, enemyRadius, watchLoss, reviewLoss, firstStrikeLoss, secondStrikeLoss;
    private bool open, active, ready;
    /// <summary>
    /// Positions of the valueLost, _loseValue and PhotonMessageInfo parameters in the patched
    /// BreakRPC. Awake finds them by name and type, so the damage hooks index __args without
    /// assuming a parameter order.
    /// </summary>
    private int valueLostIndex, loseValueIndex, damageInfoIndex;
    /// <summary>
    /// Setting nextRoster to 0 forces a roster refresh on the next Update. A lastRosterUpdate of -1
    /// means no snapshot has been taken yet.
    /// </summary>
    private float nextRoster, toastUntil, lastRosterUpdate = -1f;
    /// <summary>
    /// endedRoundScene and endedRoundSession hold the scene handle and session key of the round
    /// that last reached a native end phase. BeginRoundReview will not open a new journal for that
    /// same pair while the level stays loaded.
    /// </summary>
    private int selected, toastActor, endedRoundScene = -1;
    /// <summary>
    /// Scene handle seen by the last Update. Starting at -1 normally makes the first Update see a
    /// change and run the reset path.
    /// </summary>
    private int scene = -1;
    private bool rosterFresh;
    private string sessionKey = "", endedRoundSession = "";
    private readonly BehaviorModel model = new BehaviorModel();
    private readonly HoldTracker holds = new HoldTracker();
    /// <summary>
    /// Maps a valuable's instance ID to its physics and value components, so RefreshHeldItems can
    /// test whether the object still exists. Entries go once no active hold refers to them.
    /// </summary>
    private readonly Dictionary<int,HeldObject> heldObjects = new Dictionary<int,HeldObject>();
    private sealed class HeldObject { public Component Physical, Value; }
    private readonly Queue<Notice> notices = new Queue<Notice>();
    private sealed class Notice { public int Actor; public string Message; }
    /// <summary>
    /// The last observed release per valuable instance ID. BeforeDamage uses it to name a tentative
    /// handler for unheld damage within ReleaseSeconds; a new pickup removes it, and Update prunes
    /// old entries.
    /// </summary>
    private readonly Dictionary<int,Release> releases = new Dictionary<int,Release>();
    private sealed class Release { public int Actor; public string Name; public double At; public bool Shared; }
    private readonly Dictionary<int,string> roster = new Dictionary<int,string>();
    /// <summary>
    /// The last assessment band per actor. Update compares it through BandRank, so a notice fires
    /// only when the band rises.
    /// </summary>
    private readonly Dictionary<int,string> lastBands = new Dictionary<int,string>();
    /// <summary>
    /// Distinct warning texts already logged. Logging stops adding once 30 are stored, so an error
    /// repeating every frame does not flood the log.
    /// </summary>
    private readonly HashSet<string> loggedErrors = new HashSet<string>();
    private string status = "Starting", toast = "", detail = "";
    /// <summary>
    /// 560 by 390 matches the fixed layout in DrawMonitor; OnGUI scales against a slightly larger
    /// 580 by 410 footprint to leave a margin.
    /// </summary>
    private Rect window = new Rect(40,40,560,390);
    /// <summary>
    /// Carries one hit from BeforeDamage to AfterDamage through Harmony's __state: the value before
    /// the RPC, the reported loss and who is credited. Eligible is set only for a single holder
    /// with a positive actor, and enemy context can clear it again.
    /// </summary>
    private sealed class DamageState { public Component Value, Physical; public int Item, Actor; public string Name = "", Reason = "", ItemName = ""; public double Before, Reported; public bool Eligible, DirectHolder; }
    /// <summary>
    /// Null between rounds; roundNumber counts journals started during this run.
    /// </summary>
    private RoundJournal roundJournal;
    private int roundNumber;
    /// <summary>
    /// A failed load only sets the status text and logs a warning. Whether saving is still allowed
    /// afterwards is left to playerHistory.Writable, which SaveHistory checks before writing.
    /// </summary>
    private void InitializeHistory() {
        recordHistory = Config.Bind("History","RecordingEnabled",true,"Keep local history keyed by the game's reported Steam ID. No name-based matching. Retains 90 days/up to 5000 records.");
        historyPath = Path.Combine(BepInEx.Paths.ConfigPath, "RentaLia", "player_history.tsv");
        try { playerHistory.Load(historyPath, DateTime.UtcNow); historyStatus = "History loaded locally"; } catch (Exception ex) { historyStatus = "History unavailable; original file preserved: " + ex.Message; Logger.LogWarning(historyStatus); }
    }
    /// <summary>
    /// Links an avatar's actor to its steamID only when the actor is in the current roster and not
    /// in conflict. A second, different ID for the same actor drops the link and blocks the actor
    /// until the next reset, so records are never split across two identities. While observing, a
    /// saved summary of at least three strikes across at least two strike-bearing sessions queues a
    /// one-time notice. All exceptions are swallowed because the damage hook also calls this.
    /// </summary>
    private void BindAvatarIdentity(object avatar) {
        try {
            int actor = RuntimeApi.Actor(avatar);
            if (identityConflicts.Contains(actor) || !roster.ContainsKey(actor)) return;
            string id = Convert.ToString(RuntimeApi.Read(avatar,"steamID"));
            if (!PlayerHistory.ValidId(id)) return;
            string existing;
            if (actorIdentities.TryGetValue(actor, out existing) && existing != id) {
                actorIdentities.Remove(actor); identityConflicts.Add(actor);
                historyStatus = "Identity conflict for actor " + actor + "; persistent linking stopped";
                return;
            }
            actorIdentities[actor] = id;
            HistorySummary prior = playerHistory.Summary(id);
            if (active && prior.Strikes >= 3 && prior.StrikeSessions >= 2 && historyNotified.Add(id)) Notify(BehaviorModel.Clean(RuntimeApi.Name(avatar)) + ": prior repeated damage recorded in saved history.", actor);
        } catch { }
    }
    /// <summary>
    /// Throttled to once every three seconds. The truthiness check on component skips destroyed
    /// Unity objects, which are not C# null but compare false.
    /// </summary>
    private void UpdateHistoryIdentities() {
        if (Time.unscaledTime < nextIdentityRead) return;
        nextIdentityRead = Time.unscaledTime + 3f;
        try { foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(RuntimeApi.Type("PlayerAvatar"))) { var component = raw as Component; if (component != null && component) BindAvatarIdentity(component); } }
        catch (Exception ex) { historyStatus = "Identity lookup unavailable: " + ex.GetBaseException().Message; }
    }
    /// <summary>
    /// The model sees the incident first, so the round journal can observe it together with any
    /// strike it produced. History is written only while recording is on, for actors above 0 with a
    /// linked identity. Unlinked but attributed incidents only raise historySkipped, and
    /// unattributed ones (actor 0) are not counted.
    /// </summary>
    private Strike RecordIncident(Incident incident) {
        var strike = model.Add(incident);
        roundJournal?.Observe(incident, strike);
        if (recordHistory.Value && incident.Actor > 0) {
            string id;
            if (actorIdentities.TryGetValue(incident.Actor, out id)) { if (playerHistory.Add(id, historySession, incident, DateTime.UtcNow)) historyStatus = "New local history pending save"; }
            else historySkipped++;
        }
        return strike;
    }
    /// <summary>
    /// The next-save deadline moves forward before the dirty check, so even a call with nothing to
    /// save pushes the next automatic save ten seconds out. force skips only the time check; a
    /// missing path or unwritable history still returns. After a failed save the changes stay dirty
    /// in memory and are tried again on a later call.
    /// </summary>
    private void SaveHistory(bool force = false) {
        if (historyPath == null || !playerHistory.Writable || (!force && Time.unscaledTime < nextHistorySave)) return;
        nextHistorySave = Time.unscaledTime + 10f;
        if (!playerHistory.Dirty) return;
        try { playerHistory.Save(historyPath, DateTime.UtcNow); historyStatus = "Local history saved"; }
        catch (Exception ex) { historyStatus = "History save failed; unsaved changes remain in memory: " + ex.Message; Logger.LogWarning(historyStatus); }
    }
    /// <summary>
    /// The open round is closed as incomplete before the forced save, so a round report is still
    /// written when the game closes mid-round.
    /// </summary>
    private void OnApplicationQuit() { FinishRoundReview("Application closed", false); SaveHistory(true); }
    /// <summary>
    /// A profile picked from the saved list wins. Otherwise the selected roster actor's linked ID
    /// is used, and an empty result tells DrawHistory to show the profile list.
    /// </summary>
    private string HistorySelection() {
        if (!string.IsNullOrEmpty(historyProfile)) return historyProfile;
        string selectedId;
        return selected > 0 && actorIdentities.TryGetValue(selected, out selectedId) ? selectedId : "";
    }
    /// <summary>
    /// Mirrors the DrawHistory layout for the scroll area. The list view starts rows near 306 and
    /// adds 76 per profile; the detail view starts at 446 and adds 110 per record, capped at the 30
    /// records drawn. For example, four profiles give 390 + 4 × 76 = 694.
    /// </summary>
    private float HistoryHeight() {
        string id = HistorySelection();
        if (string.IsNullOrEmpty(id)) return 390 + playerHistory.Profiles().Length * 76;
        int records = playerHistory.Records.Count(r => r.SteamId == id);
        return 470 + Math.Min(30, records) * 110;
    }
    /// <summary>
    /// Zero ticks means no record; other values are stored UTC ticks shown in local time.
    /// </summary>
    private static string HistoryDate(long ticks) { return ticks == 0 ? "No records" : new DateTime(ticks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm"); }
    /// <summary>
    /// Draws the recording and save controls, then one of two views. The list view shows every
    /// saved profile; the detail view shows one identity's summary and its newest records. Verified
    /// held loss and unverified reports are shown as separate totals.
    /// </summary>
    private void DrawHistory(float w) {
        TintText(new Rect(16,12,w,22), "LOCAL PLAYER HISTORY / 90 DAYS / UP TO 5000 EVENTS", Blue); Text(new Rect(16,46,w,56), historyStatus + " / " + actorIdentities.Count + " current actors linked. " + historySkipped + " events skipped without stable ID.", uiSmall);
        if (Button(new Rect(16,110,195,30), recordHistory.Value ? "Pause history recording" : "Resume history recording")) recordHistory.Value = !recordHistory.Value;
        if (Button(new Rect(224,110,154,30), "Save history now")) SaveHistory(true);
        string id = HistorySelection();
        if (string.IsNullOrEmpty(id)) {
            if (selected > 0) Text(new Rect(16,230,w,60),"Steam ID unavailable.", uiSmall); else Text(new Rect(16,230,w,45),"Saved profiles");
            // Clicking a profile sets historyProfile, so its detail stays visible even when that
            // player is not in the roster.
            float yp = 306; foreach (var p in playerHistory.Profiles()) { if (Button(new Rect(16,yp,w,60), p.Name + " / " + HistoryDate(p.LastSeen) + "\n" + p.Strikes + " recorded strikes in " + p.StrikeSessions + " strike-bearing observation sessions")) { historyProfile = p.SteamId; activityScroll = Vector2.zero; } yp += 76; }
            if (playerHistory.Profiles().Length == 0) Text(new Rect(16,yp,w,55),"No saved history.", uiSmall); return;
        }
        var s = playerHistory.Summary(id); TintText(new Rect(16,230,w,25), s.Name + " / " + id, Blue, uiText); Text(new Rect(16,268,w,45), s.Pattern); Text(new Rect(16,321,w,60), "$" + s.HeldLoss.ToString("N0") + " verified loss while held / $" + s.Reports.ToString("N0") + " unverified reports (separate). " + s.Strikes + " recorded strikes / " + s.Sessions + " observation sessions.", uiSmall);
        if (Button(new Rect(16,392,170,30), "All saved profiles")) { selected = 0; historyProfile = ""; activityScroll = Vector2.zero; }
        // Shown only when the history is writable. The forced save writes the deletion to disk at
        // once instead of waiting for the ten-second throttle.
        if (playerHistory.Writable && Button(new Rect(200,392,180,30), "Delete this local history")) { playerHistory.Forget(id); SaveHistory(true); historyProfile=""; }
        // Newest 30 records first. The strike label appears only on records that are verified,
        // eligible and carry a positive strike number, and unverified records are tinted muted.
        float yh = 446; foreach (var r in playerHistory.Records.Where(r => r.SteamId == id).OrderByDescending(r => r.UtcTicks).Take(30)) { Fill(new Rect(16,yh,w,100), Panel); TintText(new Rect(28,yh+8,w-24,24), HistoryDate(r.UtcTicks) + " / $" + r.Loss.ToString("N0") + " / " + r.Source + (r.Strike > 0 && r.Verified && r.Eligible ? " / STRIKE " + r.Strike : ""), r.Verified ? Blue : Muted); Text(new Rect(28,yh+37,w-24,55), r.Item + " / " + r.Reason, uiSmall); yh += 110; }
    }
    /// <summary>
    /// The grabber ID from the RPC counts only when that grabber is in the object's current grabber
    /// list, and actors at or below 0 are ignored. Items are keyed by the value component's
    /// instance ID, the same key the release and damage hooks use, and "(Clone)" is stripped from
    /// the display name.
    /// </summary>
    private void ObservePickup(Component physical, Component value, int grabberId) {
        Component grabber = RuntimeApi.Grabber(grabberId); if (!(grabber && RuntimeApi.Grabbers(physical).Any(g=>g==grabber))) return;
        object avatar = RuntimeApi.Read(grabber,"playerAvatar"); int actor = RuntimeApi.Actor(avatar); if (actor <= 0) return;
        int item = value.GetInstanceID(); holds.PickUp(actor, item, BehaviorModel.Clean(RuntimeApi.Name(avatar)), BehaviorModel.Clean(value.name.Replace("(Clone)","").Trim()), Time.unscaledTime);
        heldObjects[item] = new HeldObject { Physical = physical, Value = value };
    }
    /// <summary>
    /// Runs after each roster refresh to close holds the release hook never saw. For each item it
    /// first decides whether the object is missing or destroyed. Each hold then ends, in this order
    /// of checks, because its player left, because the item is unavailable, or because the actor is
    /// no longer among the grabbers.
    /// </summary>
    private void RefreshHeldItems() {
        foreach (var group in holds.Active.GroupBy(h => h.Item)) {
            HeldObject held; heldObjects.TryGetValue(group.Key, out held);
            string unavailable = held == null || !held.Physical || !held.Value ? "Item removed" : ((bool)RuntimeApi.Read(held.Physical,"dead") ? "Item destroyed" : "");
            // The holder set is built only when the item is available, because the grabber query
            // needs a live physics object.
            var holders = unavailable.Length == 0 ? new HashSet<int>(RuntimeApi.Grabbers(held.Physical).Select(g => RuntimeApi.Actor(RuntimeApi.Read(g,"playerAvatar")))) : null;
            foreach (var hold in group) {
                if (!roster.ContainsKey(hold.Actor)) holds.Release(hold.Actor, hold.Item, Time.unscaledTime, "Player left");
                else if (unavailable.Length > 0) holds.Release(hold.Actor, hold.Item, Time.unscaledTime, unavailable);
                else if (!holders.Contains(hold.Actor)) holds.Release(hold.Actor, hold.Item, Time.unscaledTime, "Release observed on refresh");
            }
        }
        // Keys are copied with ToArray because removing from a dictionary while enumerating its
        // keys would throw.
        var remaining = new HashSet<int>(holds.Active.Select(h => h.Item));
        foreach (int item in heldObjects.Keys.Where(k => !remaining.Contains(k)).ToArray()) heldObjects.Remove(item);
    }
    /// <summary>
    /// Negative input clamps to zero; for example, 125.7 seconds becomes "02:05".
    /// </summary>
    private static string HoldTime(double seconds) { seconds = Math.Max(0, seconds); return ((int)(seconds / 60)).ToString("00") + ":" + ((int)seconds % 60).ToString("00"); }
    /// <summary>
    /// Lists active holds with the oldest pickup first, followed by recent holds in tracker order.
    /// Each row is 86 pixels, which matches the Holds height computed in DrawContent.
    /// </summary>
    private void DrawHolds(float w) {
        TintText(new Rect(16,14,w,24), "PICKUP TIMERS / OBSERVED VALUABLES", Blue);
        var rows = holds.Active.Where(h => selected == 0 || h.Actor == selected).OrderBy(h=>h.PickedAt).Concat(holds.Recent.Where(h => selected == 0 || h.Actor == selected)).ToArray();
        float yh = 55;
        foreach (var h in rows) {
            Fill(new Rect(16,yh,w,76), Panel);
            Text(new Rect(28,yh+8,w-150,22), h.Player + " / " + h.Name); TintText(new Rect(w-106,yh+8,110,22), HoldTime(h.Duration(Time.unscaledTime)), h.Active ? Blue : Muted);
            // While the roster is stale, an active hold may already have ended unobserved, so it
            // is labelled as the last observed hold rather than as holding.
            Text(new Rect(28,yh+35,w-24,34), (h.Active ? (rosterFresh ? "HOLDING" : "LAST OBSERVED HOLD / ROSTER STALE") : h.EndReason) + " / Pickup observed " + HoldTime(Time.unscaledTime-h.PickedAt) + " ago / Item " + h.Item, uiSmall); yh += 86;
        }
        if (rows.Length == 0) Text(new Rect(16,yh,w,60),"No pickups recorded.", uiSmall);
    }
    /// <summary>
    /// Opening saves the game's cursor lock and visibility; closing restores them only if they were
    /// captured. Closing also cancels any drafted or queued player action, so nothing runs after
    /// the panel is hidden.
    /// </summary>
    private void SetOpen(bool value) {
        if (value == open) return; open = value; if (!value) CancelPlayerActions();
        if (open) { previousLock = Cursor.lockState; previousCursorVisible = Cursor.visible; cursorCaptured = true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        else if (cursorCaptured) { Cursor.lockState = previousLock; Cursor.visible = previousCursorVisible; cursorCaptured = false; }
    }
    /// <summary>
    /// Reapplies the free, visible cursor every frame the panel is open, so a change made during
    /// the frame's Update work does not persist while the panel is shown.
    /// </summary>
    private void LateUpdate() { if (open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
    private GUIStyle uiText, uiSmall, uiTitle, uiMetric, uiButton, uiInput, uiWindow, uiRoster, uiCredit;
    private Texture2D accentTexture;
    private Vector2 playerScroll, activityScroll;
    /// <summary>
    /// The order must match the tabs array in DrawMonitor, which casts the button index to this
    /// enum.
    /// </summary>
    private enum MonitorTab { Monitor, Valuables, Holds, History, Activity }
    private MonitorTab uiTab;
    private bool cursorCaptured, previousCursorVisible;
    private CursorLockMode previousLock;
    private bool playerOptions;
    /// <summary>
    /// Three stages of a removal. availableTarget is revalidated every half second, a button copies
    /// it into actionDraft, and Confirm moves the draft to queuedAction, which the next
    /// TickPlayerActions checks again before executing.
    /// </summary>
    private PlayerActionRequest actionDraft, queuedAction, availableTarget;
    private float nextActionCheck;
    /// <summary>
    /// actionActor is the actor whose availability was last checked. actionRoomGeneration increases
    /// whenever the CurrentRoom object changes, so the action session and the ban scope differ per
    /// room.
    /// </summary>
    private int actionActor, actionRoomGeneration;
    private object actionRoom;
    private float nextBanCheck;
    private string playerSearch = "", actionMessage = "", actionAvailability = "";
    private readonly LobbyBanList lobbyBans = new LobbyBanList();
    /// <summary>
    /// enforcementScope and enforcedActors hold the actors already removed under the current scope.
    /// The set is cleared whenever the scope changes, so a player who rejoins in a new room is
    /// checked again.
    /// </summary>
    private string enforcementScope = "";
    private readonly HashSet<int> enforcedActors = new HashSet<int>();
    private Texture2D signatureTexture;
    private bool signatureAttempted;
    /// <summary>
    /// The part of the signature texture that holds non-transparent pixels; it covers the whole
    /// texture until EnsureSignature trims it.
    /// </summary>
    private Rect signatureUv = new Rect(0, 0, 1, 1);
    private static readonly Color Panel = new Color(.035f,.047f,.065f,1f), Card = new Color(.065f,.083f,.11f,1f),
        Muted = new Color(.56f,.62f,.73f,1f), Pink = new Color(1f,.23f,.64f,1f), Blue = new Color(.22f,.72f,1f,1f), Amber = new Color(1f,.72f,.29f,1f);
    /// <summary>
    /// GUI.skin can only be used inside OnGUI, so styles are built on the first draw, and a
    /// non-null uiText means they already exist. accentTexture is a 256 × 1 gradient from Pink to
    /// Blue, drawn as the window's top bar and destroyed in OnDestroy.
    /// </summary>
    private void EnsureUi() {
        if (uiText != null) return;
        uiText = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, richText = false, padding = new RectOffset(0,0,0,0) };
        uiText.normal.textColor = new Color(.9f,.93f,.98f);
        uiSmall = new GUIStyle(uiText) { fontSize = 10 }; uiSmall.normal.textColor = Muted;
        uiCredit = new GUIStyle(uiSmall) { alignment = TextAnchor.UpperRight, wordWrap = false };
        uiTitle = new GUIStyle(uiText) { fontSize = 16, fontStyle = FontStyle.Bold };
        uiMetric = new GUIStyle(uiTitle) { fontSize = 18 };
        uiButton = new GUIStyle(uiText) { alignment = TextAnchor.MiddleCenter, fontSize = 10, fontStyle = FontStyle.Bold };
        // Button backgrounds are cleared because Button paints its own fills before the
        // transparent GUI.Button that handles clicks.
        uiButton.normal.background = null; uiButton.hover.background = null; uiButton.active.background = null; uiButton.focused.background = null;
        uiInput = new GUIStyle(GUI.skin.textField) { fontSize = 12, padding = new RectOffset(6,6,3,3), richText = false }; uiInput.normal.textColor = Color.white;
        uiRoster = new GUIStyle(uiText) { fontSize = 11, wordWrap = false, clipping = TextClipping.Clip };
        uiWindow = new GUIStyle { padding = new RectOffset(0,0,0,0) };
        accentTexture = new Texture2D(256, 1);
        for (int x = 0; x < 256; x++) accentTexture.SetPixel(x, 0, Color.Lerp(Pink, Blue, x / 255f));
        accentTexture.Apply();
    }
    /// <summary>
    /// Tints Unity's white texture with the colour, then restores the previous GUI.color so later
    /// drawing is not tinted.
    /// </summary>
    private static void Fill(Rect r, Color c) { Color previous = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = previous; }
    private void Text(Rect r, string value, GUIStyle style = null) { GUI.Label(r, value, style ?? uiText); }
    /// <summary>
    /// Style objects are shared by every caller, so the text colour is changed only for this one
    /// label and then put back.
    /// </summary>
    private void TintText(Rect r, string value, Color color, GUIStyle style = null) { var s = style ?? uiSmall; Color previous = s.normal.textColor; s.normal.textColor = color; Text(r, value, s); s.normal.textColor = previous; }
    /// <summary>
    /// Paints the card, a hover overlay while the mouse is inside and a 2-pixel blue underline when
    /// highlighted. The click itself comes from a GUI.Button drawn with the background-free style
    /// on top.
    /// </summary>
    private bool Button(Rect r, string value, bool highlighted = false) {
        Fill(r, highlighted ? new Color(.14f,.24f,.34f) : Card);
        if (r.Contains(Event.current.mousePosition)) Fill(r, new Color(.2f,.36f,.48f,.45f));
        if (highlighted) Fill(new Rect(r.x, r.yMax-2, r.width, 2), Blue);
        return GUI.Button(r, value, uiButton);
    }
    private void Metric(Rect r, string number, string label, Color accent) {
        Fill(r, Card); Fill(new Rect(r.x, r.y, 2, r.height), accent);
        TintText(new Rect(r.x+10, r.y+3, r.width-18, 23), number, accent, uiMetric);
        Text(new Rect(r.x+10, r.yMax-15, r.width-18, 14), label, uiSmall);
    }
    /// <summary>
    /// Does nothing unless the panel is open or an active toast is still showing. scale only
    /// shrinks, never enlarges, so the 580 × 410 footprint fits the screen: 1280 × 720 gives 1,
    /// while 960 × 360 gives min(1, 1.655, 0.878) = 0.878. Matrix, colour and depth are restored in
    /// finally, even if drawing throws.
    /// </summary>
    private void OnGUI() {
        if (!open && !(active && Time.unscaledTime < toastUntil)) return;
        EnsureUi();
        Matrix4x4 matrix = GUI.matrix; Color color = GUI.color; int depth = GUI.depth;
        float scale = Mathf.Min(1f, Screen.width / 580f, Screen.height / 410f);
        try {
            GUI.color = Color.white; GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            if (open) {
                // Clamping uses screen size divided by scale because window coordinates live in
                // the scaled space.
                window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width / scale - window.width));
                window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height / scale - window.height));
                window = GUI.Window(976221, window, DrawMonitor, "", uiWindow);
            }
            if (active && Time.unscaledTime < toastUntil) {
                // The toast is anchored 20 scaled pixels from the right edge and is 500 wide.
                var box = new Rect(Screen.width / scale - 520, 12, 500, 92);
                GUI.depth = -100; Fill(box, Panel); Fill(new Rect(box.x, box.y, 4, box.height), Pink);
                TintText(new Rect(box.x+17, box.y+10, 466, 18), "LOCAL ACTIVITY ALERT", Pink, uiSmall);
                Text(new Rect(box.x+17, box.y+34, 466, 52), toast);
            }
        } finally { GUI.matrix = matrix; GUI.color = color; GUI.depth = depth; }
    }
    /// <summary>
    /// Starts from the roster, then adds actors found only in valuable damage or events, so players
    /// who left stay listed. Where both exist, the roster name wins.
    /// </summary>
    private Dictionary<int,string> KnownPlayers() {
        var known = new Dictionary<int,string>(roster);
        foreach (PlayerDamage damage in model.Valuables.Players) if (!known.ContainsKey(damage.Actor)) known[damage.Actor] = damage.Name;
        foreach (Incident incident in model.Events) if (incident.Actor > 0 && !known.ContainsKey(incident.Actor)) known[incident.Actor] = incident.Name;
        return known;
    }
    /// <summary>
    /// Draws the header, four metric cards, the searchable player list, the tab row, and either the
    /// content area or player options. The strike metric sums strikes over every known player, and
    /// manual review counts players with two or more strikes.
    /// </summary>
    private void DrawMonitor(int id) {
        Fill(new Rect(0,0,560,390), Panel);
        GUI.DrawTexture(new Rect(0,0,560,2), accentTexture);
        DrawSignature(new Rect(8,4,230,34));
        Text(new Rect(340,3,212,14), "created by Zaldaren.Dev", uiCredit);
        if (Button(new Rect(352,19,164,19), monitoringEnabled.Value ? "Disable Monitor" : "Enable Monitor", monitoringEnabled.Value)) SetMonitoring(!monitoringEnabled.Value);
        if (Button(new Rect(526,19,26,19), "X")) SetOpen(false);
        var known = KnownPlayers();
        int strikeTotal = known.Keys.Sum(p => model.Strikes(p).Length);
        int reviewCount = known.Keys.Count(p => model.Strikes(p).Length >= 2);
        Metric(new Rect(8,43,130,40), roster.Count.ToString(), rosterFresh ? "CONNECTED" : "ROSTER STALE", Blue);
        Metric(new Rect(146,43,130,40), strikeTotal.ToString(), "MAP STRIKES", Pink);
        Metric(new Rect(284,43,130,40), reviewCount.ToString(), "MANUAL REVIEW", Amber);
        Metric(new Rect(422,43,130,40), "$" + model.Valuables.ObservedVerifiedLoss.ToString("N0"), "VALUE LOST", Muted);
        Fill(new Rect(8,92,146,270), Card);
        Text(new Rect(16,98,84,18), "PLAYERS", uiSmall);
        // Zeroing nextRoster makes the next Update refresh the roster at once.
        if (Button(new Rect(107,96,39,19), "Sync")) nextRoster = 0;
        playerSearch = GUI.TextField(new Rect(16,122,130,23), playerSearch, 48, uiInput);
        if (string.IsNullOrEmpty(playerSearch)) Text(new Rect(22,128,118,15), "Search...", uiSmall);
        // Matches the name case-insensitively or the exact actor number; an empty search matches
        // everyone because IndexOf with an empty string returns 0. Players are ordered by held
        // loss, then strike count, then name.
        var players = known.Where(p => p.Value.IndexOf(playerSearch, StringComparison.OrdinalIgnoreCase) >= 0 || p.Key.ToString() == playerSearch)
            .OrderByDescending(p => model.Valuables.Player(p.Key)?.HeldLoss ?? 0d).ThenByDescending(p => model.Strikes(p.Key).Length).ThenBy(p => p.Value).ToArray();
        // Content height is 27 plus 49 per row, but never less than the 203-pixel viewport.
        playerScroll = GUI.BeginScrollView(new Rect(12,153,138,203), playerScroll, new Rect(0,0,116,Math.Max(203, 27 + players.Length*49)));
        if (Button(new Rect(3,0,110,21), "All players", selected == 0)) { CancelPlayerActions(); selected = 0; historyProfile = ""; activityScroll = Vector2.zero; }
        float y = 27;
        foreach (var player in players) {
            int strikes = model.Strikes(player.Key).Length;
            var row = new Rect(3,y,110,44);
            Fill(row, selected == player.Key ? new Color(.12f,.19f,.28f) : Panel);
            // Clicking a row opens that player's options, not just a selection.
            if (GUI.Button(row, "", uiButton)) { OpenPlayerOptions(player.Key); historyProfile = ""; activityScroll = Vector2.zero; }
            Fill(new Rect(3,y,2,44), strikes >= 2 ? Pink : selected == player.Key ? Blue : Muted);
            Text(new Rect(8,y+3,100,17), player.Value, uiRoster);
            // Two pips: amber for one strike, pink for both once two or more strikes exist.
            for (int i = 0; i < 2; i++) Fill(new Rect(8 + i*12, y+24, 9, 2), i < strikes ? (strikes >= 2 ? Pink : Amber) : new Color(.2f,.24f,.31f));
            // Shows UNKNOWN while the roster is stale, because LIVE and LEFT cannot then be told
            // apart.
            Text(new Rect(34,y+19,78,15), strikes + "/2 " + (!rosterFresh ? "UNKNOWN" : roster.ContainsKey(player.Key) ? "LIVE" : "LEFT"), uiSmall);
            Text(new Rect(8,y+31,100,14), "$" + (model.Valuables.Player(player.Key)?.HeldLoss ?? 0d).ToString("N0"), uiSmall);
            y += 49;
        }
        if (players.Length == 0) Text(new Rect(6,36,106,48), known.Count == 0 ? "No players." : "No matches.", uiSmall);
        GUI.EndScrollView();
        string knownName; string title = selected > 0 ? (known.TryGetValue(selected, out knownName) ? knownName : "Actor " + selected) : "All players";
        Text(new Rect(166,94,242,19), title, uiRoster);
        // Acts as a toggle: closing cancels pending actions, opening starts a fresh availability
        // check for the selected actor.
        if (selected > 0 && Button(new Rect(416,91,136,22), "Player options", playerOptions)) { if (playerOptions) CancelPlayerActions(); else OpenPlayerOptions(selected); }
        string[] tabs = { "Monitor", "Valuables", "Holds", "History", "Activity" };
        // Switching tabs cancels any player action and resets the shared scroll position.
        for (int t = 0; t < tabs.Length; t++) { var tab = (MonitorTab)t; if (Button(new Rect(166 + t*78, 117, 74, 23), tabs[t], uiTab == tab)) { CancelPlayerActions(); uiTab = tab; activityScroll = Vector2.zero; } }
        if (playerOptions) DrawPlayerOptions(title); else DrawContent(new Rect(166,146,386,216));
        Fill(new Rect(8,369,544,1), new Color(.18f,.22f,.3f));
        Text(new Rect(8,375,440,14), !monitoringEnabled.Value ? "Disabled" : !ready ? "Unavailable" : active ? "Monitoring" : "Waiting for game", uiSmall);
        Text(new Rect(474,375,78,14), "F8 / Close", uiSmall);
        // Only the title strip left of the header buttons drags the window, so the buttons still
        // take clicks.
        GUI.DragWindow(new Rect(0,2,338,35));
    }
    /// <summary>
    /// Takes up to 80 events for the selection, newest first, and computes the scroll height for
    /// the current tab before BeginScrollView. Each height formula mirrors its draw method, and the
    /// two must change together.
    /// </summary>
    private void DrawContent(Rect area) {
        Fill(area, Card);
        Incident[] entries = model.Events.Where(e => selected == 0 || e.Actor == selected).Reverse().Take(80).ToArray();
        Strike[] strikes = selected > 0 ? model.Strikes(selected) : new Strike[0];
        float w = area.width - 52;
        float height;
        // Activity rows start at 56 and each add their measured height plus an 8-pixel gap.
        if (uiTab == MonitorTab.Activity) height = Math.Max(area.height, 56 + entries.Sum(e => ActivityRowHeight(e, w) + 8));
        else if (uiTab == MonitorTab.Monitor) height = 335 + strikes.Length * 71;
        else if (uiTab == MonitorTab.Valuables) { int count = selected <= 0 ? model.Valuables.Players.Count() : model.Valuables.Player(selected)?.Items.Count ?? 0; height = 270 + count * 64; }
        else if (uiTab == MonitorTab.Holds) height = 55 + holds.Active.Concat(holds.Recent).Count(h => selected == 0 || h.Actor == selected) * 86;
        else if (uiTab == MonitorTab.History) height = HistoryHeight();
        else height = area.height;
        activityScroll = GUI.BeginScrollView(area, activityScroll, new Rect(0,0,area.width-22,height));
        if (uiTab == MonitorTab.Monitor) DrawLiveMonitor(w, entries, strikes);
        else if (uiTab == MonitorTab.Valuables) DrawValuables(w);
        else if (uiTab == MonitorTab.Holds) DrawHolds(w);
        else if (uiTab == MonitorTab.History) DrawHistory(w);
        else if (uiTab == MonitorTab.Activity) {
            TintText(new Rect(16,12,w,22), "RECENT DAMAGE", Blue);
            float y = 46;
            foreach (var incident in entries) {
                // Title and detail are measured with CalcHeight at the row's text width, with
                // minimums, so wrapped text fits. This is the same sum ActivityRowHeight returns.
                float titleHeight = Math.Max(18f, uiText.CalcHeight(new GUIContent(ActivityTitle(incident)), w-24));
                float detailHeight = Math.Max(24f, uiSmall.CalcHeight(new GUIContent(ActivityDetail(incident)), w-24));
                float rowHeight = ActivityRowHeight(incident, w);
                Fill(new Rect(16,y,w,rowHeight), Panel);
                Text(new Rect(28,y+8,w-24,titleHeight), ActivityTitle(incident));
                TintText(new Rect(28,y+12+titleHeight,w-24,detailHeight), ActivityDetail(incident), incident.StrikeNumber > 0 ? Pink : Muted);
                y += rowHeight + 8;
            }
            if (entries.Length == 0) Text(new Rect(16,46,w,90), "No damage recorded.", uiSmall);
        }
        GUI.EndScrollView();
    }
    /// <summary>
    /// Actor 0 is shown as Unattributed, and the age is clamped at zero.
    /// </summary>
    private string ActivityTitle(Incident e) { return (e.Actor == 0 ? "Unattributed" : e.Name + " [" + e.Actor + "]") + " / $" + e.Loss.ToString("N0") + " / " + Math.Max(0d, Time.unscaledTime - e.At).ToString("F0") + "s ago"; }
    /// <summary>
    /// Label priority is strike number, then eligible, then context.
    /// </summary>
    private string ActivityDetail(Incident e) { return (string.IsNullOrEmpty(e.ItemName) ? "Valuable" : e.ItemName) + " | " + (e.StrikeNumber > 0 ? "STRIKE " + e.StrikeNumber + "/2 | " : e.Eligible ? "ELIGIBLE | " : "CONTEXT | ") + e.Reason; }
    /// <summary>
    /// 20 pixels of padding plus the measured title and detail heights, each at least its minimum.
    /// </summary>
    private float ActivityRowHeight(Incident e, float w) { return 20 + Math.Max(18f, uiText.CalcHeight(new GUIContent(ActivityTitle(e)), w-24)) + Math.Max(24f, uiSmall.CalcHeight(new GUIContent(ActivityDetail(e)), w-24)); }
    /// <summary>
    /// The status dot is amber unless monitoring is live and the roster is fresh. Below it come the
    /// two strike threshold cells, a 60-second loss histogram, the newest incident, the 60-second
    /// review band and the selected player's strikes.
    /// </summary>
    private void DrawLiveMonitor(float w, Incident[] entries, Strike[] strikes) {
        bool live = monitoringEnabled.Value && active;
        Color state = live && rosterFresh ? Blue : Amber;
        Fill(new Rect(16,12,5,5), state);
        TintText(new Rect(29,5,w-10,18), !monitoringEnabled.Value ? "DISABLED" : live ? "SESSION TELEMETRY" : "WAITING FOR GAME", state);
        string rosterAge = lastRosterUpdate < 0 ? "No roster snapshot" : "Roster " + Math.Max(0f, Time.unscaledTime - lastRosterUpdate).ToString("F1") + "s ago";
        Text(new Rect(16,25,w,16), rosterAge + " / " + (rosterFresh ? "CURRENT" : "STALE / CONNECTIONS UNKNOWN"), uiSmall);
        for (int i = 0; i < 2; i++) {
            float cell = (w - 8) / 2;
            var box = new Rect(16 + i * (cell + 8), 44, cell, 22);
            Fill(box, Panel);
            bool recorded = selected > 0 && i < strikes.Length;
            // The second threshold is shown as the larger of the two, the same correction Update
            // applies to the model.
            TintText(new Rect(box.x+8, box.y+4, cell-16, 16), "S" + (i+1) + " $" + (i == 0 ? model.FirstStrikeLoss : Math.Max(model.FirstStrikeLoss, model.SecondStrikeLoss)).ToString("N0") + (recorded ? " / RECORDED" : " / --"), recorded ? Pink : Muted);
        }
        TintText(new Rect(16,76,w,16), "DAMAGE / LAST 60 SECONDS", Blue);
        // Thirty 2-second buckets cover the last minute, with the newest at index 29. An age of
        // 1.5 s lands in 29 − 0 = 29 and 59 s in 29 − 29 = 0. Client-report-only events are left
        // out because their loss is unverified.
        var buckets = new double[30]; double now = Time.unscaledTime;
        foreach (var incident in model.Events) { double age = now - incident.At; if ((selected == 0 || incident.Actor == selected) && age >= 0 && age < 60 && incident.Source != "client-report-only") buckets[29 - (int)(age / 2)] += incident.Loss; }
        // Peak is at least 1 so an empty histogram never divides by zero; bars scale to at most 20
        // pixels, with a 2-pixel minimum.
        double peak = Math.Max(1d, buckets.Max());
        Fill(new Rect(16,96,w,24), Panel);
        for (int i = 0; i < buckets.Length; i++) { float bar = (float)(buckets[i] / peak * 20); Fill(new Rect(20 + i * ((w-8)/30), 116 - bar, (w-8)/30 - 3, Math.Max(2f, bar)), buckets[i] > 0 ? Blue : new Color(.14f,.18f,.23f)); }
        Text(new Rect(16,123,w,16), "60s ago / Verified loss per 2s / Now", uiSmall);
        TintText(new Rect(16,147,w,16), "RECENT DAMAGE", Blue);
        float y = 170;
        // entries is newest first, so only the most recent incident is drawn here.
        foreach (var incident in entries.Take(1)) {
            Color tint = incident.StrikeNumber > 0 ? Pink : incident.Source == "client-report-only" ? Amber : Blue;
            Fill(new Rect(16,y,w,35), Panel); Fill(new Rect(16,y,2,35), tint);
            Text(new Rect(24,y+6,37,18), Math.Max(0d, now - incident.At).ToString("F0") + "s", uiSmall);
            Text(new Rect(58,y+2,w-177,16), incident.Actor == 0 ? "Unattributed" : incident.Name, uiRoster);
            Text(new Rect(58,y+19,w-177,15), string.IsNullOrEmpty(incident.ItemName) ? "Valuable" : incident.ItemName, uiSmall);
            TintText(new Rect(w-103,y+2,112,16), "-$" + incident.Loss.ToString("N0"), tint);
            Text(new Rect(w-103,y+19,112,15), incident.StrikeNumber > 0 ? "STRIKE " + incident.StrikeNumber + "/2" : incident.Source == "client-report-only" ? "UNVERIFIED" : incident.Eligible ? "ELIGIBLE" : "CONTEXT", uiSmall);
            y += 47;
        }
        if (entries.Length == 0) Text(new Rect(16,173,w,30), "No damage recorded.", uiSmall);
        Assessment review = model.StrikeWindow(selected, Time.unscaledTime);
        TintText(new Rect(16,238,w,18), "PLAYER REVIEW", Blue);
        // With no actor selected, only the label is shown, not the window assessment.
        Text(new Rect(16,264,w,42), selected == 0 ? "All players" : review.Band + " / $" + review.Loss.ToString("N0") + " / " + review.Items + " items in 60s");
        y = 316;
        foreach (var strike in strikes) { Fill(new Rect(16,y,w,61), Panel); TintText(new Rect(25,y+5,w-18,18), "STRIKE " + strike.Number + "/2 / " + Math.Max(0d, now - strike.At).ToString("F0") + "s ago", Pink); Text(new Rect(25,y+26,w-18,32), strike.Reason, uiSmall); y += 71; }
    }
    /// <summary>
    /// Totals come from the selected player, or are summed over all players. The selected view
    /// lists damaged items by loss, and the overall view lists players by held loss plus loss no
    /// player was credited with.
    /// </summary>
    private void DrawValuables(float w) {
        ValuableTracker tracker = model.Valuables;
        PlayerDamage player = tracker.Player(selected);
        PlayerDamage[] players = tracker.Players.ToArray();
        double heldLoss = selected > 0 ? (player != null ? player.HeldLoss : 0d) : players.Sum(p => p.HeldLoss);
        double reports = selected > 0 ? (player != null ? player.UnverifiedReports : 0d) : players.Sum(p => p.UnverifiedReports);
        TintText(new Rect(16,12,w,24), "VALUABLE DAMAGE / CURRENT MAP", Blue);
        float half = (w - 12) / 2;
        Metric(new Rect(16,42,half,66), "$" + heldLoss.ToString("N0"), "HELD LOSS", Pink);
        Metric(new Rect(28 + half,42,half,66), "$" + reports.ToString("N0"), "UNVERIFIED", Muted);
        if (selected > 0) {
            Text(new Rect(16,122,w,43), (player != null ? player.Hits : 0) + " damage events / " + (player != null ? player.Items.Count : 0) + " damaged objects. Tentative release loss: $" + (player != null ? player.TentativeLoss : 0d).ToString("N0"), uiSmall);
            Text(new Rect(16,160,w,42), player == null || player.Hits == 0 ? "No damage recorded." : "Latest: -$" + player.LastLoss.ToString("N0") + " / " + player.LastItem + " / " + Math.Max(0d, Time.unscaledTime - player.LastAt).ToString("F0") + "s ago");
            float y = 210;
            IEnumerable<ItemDamage> items = player != null ? player.Items.Values : Enumerable.Empty<ItemDamage>();
            foreach (var item in items.OrderByDescending(i => i.Loss)) {
                Fill(new Rect(16,y,w,54), Panel);
                Text(new Rect(28,y+8,w-24,24), item.Name + " [" + item.Item + "] / -$" + item.Loss.ToString("N0"));
                Text(new Rect(28,y+32,w-24,20), item.Hits + " verified damage events", uiSmall);
                y += 64;
            }
        } else {
            Text(new Rect(16,122,w,58), "Unassigned verified loss: $" + tracker.UnassignedVerifiedLoss.ToString("N0"), uiSmall);
            float y = 166;
            foreach (var damage in players.OrderByDescending(d => d.HeldLoss)) {
                Fill(new Rect(16,y,w,54), Panel);
                Text(new Rect(28,y+8,w-24,24), damage.Name + " [" + damage.Actor + "] / -$" + damage.HeldLoss.ToString("N0"));
                Text(new Rect(28,y+32,w-24,20), damage.Items.Count + " damaged objects / " + damage.Hits + " events / $" + damage.UnverifiedReports.ToString("N0") + " unverified reports", uiSmall);
                y += 64;
            }
            if (players.Length == 0) Text(new Rect(16,y,w,40), "No damage recorded.", uiSmall);
        }
    }
    /// <summary>
    /// Clears the selected actor's strikes and removes their queued notices. Queue has no removal
    /// by item, so the kept notices are re-enqueued, and a toast about this actor is hidden at
    /// once.
    /// </summary>
    private void ResetPlayerStrikes() {
        model.ClearStrikes(selected);
        Notice[] kept = notices.Where(n => n.Actor != selected).ToArray();
        notices.Clear(); foreach (var notice in kept) notices.Enqueue(notice);
        if (toastActor == selected) toastUntil = 0;
        Logger.LogInfo("Local viewer reset strikes for actor " + selected);
    }
    /// <summary>
    /// Combines the session key, room generation and scene handle. Each request carries the context
    /// it was made in, and Validate is given both that and the current one.
    /// </summary>
    private string ActionSession() { return RuntimeApi.SessionKey() + ":" + actionRoomGeneration + ":" + SceneManager.GetActiveScene().handle; }
    /// <summary>
    /// Runs every frame through TickPlayerActions. A change of room object bumps the generation,
    /// and nonhosts get an empty scope. As host, once a second each remote player not yet enforced
    /// in this scope, whose identity is lobby-listed or permanently blocked, is sent a lobby ban
    /// through the same CurrentTarget checks used for manual actions.
    /// </summary>
    private void MaintainLobbyBans() {
        object room = RuntimeApi.Read(RuntimeApi.Type("Photon.Pun.PhotonNetwork"), "CurrentRoom");
        if (room != actionRoom) { actionRoom = room; actionRoomGeneration++; }
        bool host = RuntimeApi.Host(); string scope = host ? RuntimeApi.SessionKey() + ":" + actionRoomGeneration : "";
        lobbyBans.SetScope(scope);
        if (scope != enforcementScope) { enforcementScope = scope; enforcedActors.Clear(); }
        if (!host || Time.unscaledTime < nextBanCheck) return; nextBanCheck = Time.unscaledTime + 1;
        foreach (object target in RuntimeApi.Players()) {
            if (Convert.ToBoolean(RuntimeApi.Read(target,"IsLocal"))) continue;
            int actor = Convert.ToInt32(RuntimeApi.Read(target,"ActorNumber"));
            var bridge = new PlayerModerationBridge();
            if (enforcedActors.Contains(actor)) continue;
            string identity = bridge.Identity(actor);
            if (lobbyBans.ShouldRemove(identity, actor) || bridge.PermanentlyBlocked(identity)) {
                var request = CurrentTarget(actor, PlayerAction.LobbyBan);
                string result = bridge.Execute(request);
                // Only the exact success text counts as enforced; any other result is logged and
                // the player is tried again a second later.
                if (result == request.Name + ": lobby ban sent.") { lobbyBans.MarkSent(actor); enforcedActors.Add(actor); }
                Logger.LogInfo("Lobby ban rejoin: " + result);
            }
        }
    }
    /// <summary>
    /// Setting nextActionCheck to 0 forces an immediate availability check the next time options
    /// are open.
    /// </summary>
    private void CancelPlayerActions() { playerOptions=false; actionDraft=null; queuedAction=null; availableTarget=null; actionActor=0; nextActionCheck=0; actionMessage=""; }
    /// <summary>
    /// Actor 0 selects all players and leaves the options panel closed.
    /// </summary>
    private void OpenPlayerOptions(int actor) { CancelPlayerActions(); selected=actor; playerOptions=actor>0; }
    /// <summary>
    /// Throws a readable message for every refusal, and callers display it. It requires host status
    /// and the actor in the current player list, then builds a request with the current identity
    /// and ActionSession. Validate runs first, then the bridge's TargetReason, and the first
    /// non-null reason refuses the action.
    /// </summary>
    private PlayerActionRequest CurrentTarget(int actor, PlayerAction action) {
        if (!RuntimeApi.Host()) throw new InvalidOperationException("Only the current host can remove players.");
        var bridge=new PlayerModerationBridge(); object player=RuntimeApi.Players().FirstOrDefault(p=>Convert.ToInt32(RuntimeApi.Read(p,"ActorNumber"))==actor); if(player==null) throw new InvalidOperationException("That player has left.");
        string steam=bridge.Identity(actor); var target=new PlayerActionRequest(actor,steam,ActionSession(),BehaviorModel.Clean(Convert.ToString(RuntimeApi.Read(player,"NickName"))),action);
        string denied=PlayerActionPolicy.Validate(target,RuntimeApi.Host(),ActionSession(),actor,steam,Convert.ToBoolean(RuntimeApi.Read(player,"IsLocal")))??bridge.TargetReason(actor);
        if(denied!=null) throw new InvalidOperationException(denied); return target;
    }
    /// <summary>
    /// The queued action is taken off before any check, so a failure never repeats it. It is
    /// dropped without a message if the panel, the options or the selection changed after Confirm.
    /// A freshly built target is compared against the queued request by Validate, so a change of
    /// identity or session in between refuses it. A successful lobby ban adds the ID to the ban
    /// list. After that, availability is rechecked at most every half second per selected actor.
    /// </summary>
    private void TickPlayerActions() {
        try { MaintainLobbyBans(); } catch(Exception ex){ actionAvailability=ex.GetBaseException().Message; }
        if(queuedAction!=null){ var request=queuedAction; queuedAction=null; actionDraft=null; try { if(!open || !playerOptions || selected!=request.Actor) return; var target=CurrentTarget(request.Actor,request.Action); string denied=PlayerActionPolicy.Validate(request,RuntimeApi.Host(),target.Session,target.Actor,target.SteamId,false); if(denied!=null) throw new InvalidOperationException(denied); actionMessage=new PlayerModerationBridge().Execute(request); if(request.Action==PlayerAction.LobbyBan && actionMessage==request.Name+": lobby ban sent.") { lobbyBans.Add(request.SteamId); lobbyBans.MarkSent(request.Actor); } Logger.LogInfo(actionMessage); nextRoster=0; } catch(Exception ex){ actionMessage=ex.GetBaseException().Message; Logger.LogWarning("Player action: "+actionMessage); } nextActionCheck=0; }
        if(!open || !playerOptions || (actionActor==selected && Time.unscaledTime<nextActionCheck)) return;
        actionActor=selected; nextActionCheck=Time.unscaledTime+.5f; availableTarget=null; try { availableTarget=CurrentTarget(selected,PlayerAction.Kick); actionAvailability=""; } catch(Exception ex){ actionAvailability=ex.GetBaseException().Message; }
    }
    /// <summary>
    /// Copies the last validated target's fields into a draft for the chosen action; with no valid
    /// target the click is ignored.
    /// </summary>
    private void DraftPlayerAction(PlayerAction action) { if(availableTarget==null)return; actionDraft=new PlayerActionRequest(availableTarget.Actor,availableTarget.SteamId,availableTarget.Session,availableTarget.Name,action); actionMessage=""; }
    /// <summary>
    /// Shows a confirmation view while a draft exists, otherwise the action buttons. Removal
    /// buttons are disabled while no valid target exists or an action is queued, while Reset
    /// strikes and Close options stay usable.
    /// </summary>
    private void DrawPlayerOptions(string name) {
        Fill(new Rect(166,146,386,216),Card); Text(new Rect(180,155,354,20),actionDraft==null?"PLAYER OPTIONS":"CONFIRM REMOVAL",uiSmall);
        if(actionDraft!=null) {
            Text(new Rect(180,181,354,20),actionDraft.Name,uiRoster); Text(new Rect(180,204,354,18),"Steam ID: "+actionDraft.SteamId,uiSmall); Text(new Rect(180,230,354,48),actionDraft.Action==PlayerAction.Kick?"Kick this player? They can rejoin.": actionDraft.Action==PlayerAction.LobbyBan?"Ban this player from the current lobby?":"Permanently block this player from your hosted lobbies until unblocked?");
            if(Button(new Rect(180,289,173,27),"Confirm "+(actionDraft.Action==PlayerAction.Kick?"kick":actionDraft.Action==PlayerAction.LobbyBan?"lobby ban":"permanent ban"),true)) { queuedAction=actionDraft; actionDraft=null; }
            if(Button(new Rect(363,289,173,27),"Cancel")) { actionDraft=null; queuedAction=null; }
            return;
        }
        bool enabled=GUI.enabled; GUI.enabled=enabled && availableTarget!=null && queuedAction==null;
        if(Button(new Rect(180,181,173,27),"Kick")) DraftPlayerAction(PlayerAction.Kick);
        if(Button(new Rect(363,181,173,27),"Ban this lobby")) DraftPlayerAction(PlayerAction.LobbyBan);
        if(Button(new Rect(180,218,356,27),"Permanent ban")) DraftPlayerAction(PlayerAction.PermanentBan);
        GUI.enabled=enabled;
        if(Button(new Rect(180,255,173,25),"Reset strikes")) ResetPlayerStrikes();
        if(Button(new Rect(363,255,173,25),"Close options")) CancelPlayerActions();
        Text(new Rect(180,291,354,62),!string.IsNullOrEmpty(actionMessage)?actionMessage:availableTarget==null?(string.IsNullOrEmpty(actionAvailability)?"Checking player...":actionAvailability):"",uiSmall);
    }
    /// <summary>
    /// Tried once per run. It loads the embedded PNG and trims the transparent margin by finding
    /// the bounding box of pixels with alpha above 4. Apply with makeNoLongerReadable frees the CPU
    /// copy after the scan. On any failure the partial texture is destroyed, and DrawSignature
    /// falls back to a text title.
    /// </summary>
    private void EnsureSignature() {
        if (signatureAttempted) return;
        signatureAttempted = true;
        try {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("RentaLia.Signature.png"))
            using (var memory = new MemoryStream()) {
                if (stream == null) throw new InvalidDataException("Signature resource missing");
                stream.CopyTo(memory);
                signatureTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(signatureTexture, memory.ToArray(), false)) throw new InvalidDataException("Signature image could not be decoded");
            }
            Color32[] pixels = signatureTexture.GetPixels32();
            int left = signatureTexture.width, right = -1, top = signatureTexture.height, bottom = -1;
            for (int y = 0; y < signatureTexture.height; y++)
                for (int x = 0; x < signatureTexture.width; x++)
                    if (pixels[y * signatureTexture.width + x].a > 4) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
            // For example, a 200 × 100 image with visible pixels from x 10 to 189 and y 20 to 79
            // gives (0.05, 0.2, 0.9, 0.6). A fully transparent image keeps the full rectangle.
            if (right >= left && bottom >= top) signatureUv = new Rect(left / (float)signatureTexture.width, top / (float)signatureTexture.height, (right - left + 1) / (float)signatureTexture.width, (bottom - top + 1) / (float)signatureTexture.height);
            signatureTexture.wrapMode = TextureWrapMode.Clamp; signatureTexture.filterMode = FilterMode.Bilinear; signatureTexture.Apply(false, true);
        } catch (Exception ex) { ReleaseSignature(); Logger.LogWarning("Menu signature unavailable: " + ex.GetBaseException().Message); }
    }
    /// <summary>
    /// Fits the trimmed image inside the bounds, keeping its aspect ratio, aligned left and centred
    /// vertically. With bounds of 230 × 34 and a ratio of 3, the width is min(230, 102) = 102 and
    /// the height 34.
    /// </summary>
    private void DrawSignature(Rect bounds) {
        EnsureSignature();
        if (!signatureTexture) { Text(bounds, "SelvoLor", uiTitle); return; }
        float ratio = signatureTexture.width * signatureUv.width / (signatureTexture.height * signatureUv.height);
        float width = Mathf.Min(bounds.width, bounds.height * ratio), height = width / ratio;
        GUI.DrawTextureWithTexCoords(new Rect(bounds.x, bounds.y + (bounds.height - height) / 2, width, height), signatureTexture, signatureUv, true);
    }
    private void ReleaseSignature() { if (signatureTexture) UnityEngine.Object.Destroy(signatureTexture); signatureTexture = null; }
    /// <summary>
    /// Binds the configuration, then checks by reflection that the needed game types, fields and
    /// RPC signatures exist before patching. BreakRPC must match exactly one overload with a float
    /// valueLost and a bool _loseValue. All three RPCs must carry PhotonMessageInfo so the sender
    /// can be checked. Any mismatch leaves ready false, so observation never starts, while the
    /// panel and history still work.
    /// </summary>
    private void Awake() {
        instance = this;
        InitializeHistory();
        monitoringEnabled = Config.Bind("General","Enabled",true,"Observe locally available gameplay and show local warnings. Strikes never enforce punishments; removal requires explicit host confirmation.");
        allowClientObservation = Config.Bind("General","AllowClientObservation",true,"Enable local observation as a nonhost. Other players do not need this plugin; client coverage may be incomplete.");
        toggle = Config.Bind("Display","ToggleKey",new KeyboardShortcut(KeyCode.F8),"Open monitor panel.");
        releaseSeconds = Config.Bind("Tracking","ReleaseSeconds",2f,new ConfigDescription("Recent-release evidence only; never contributes to warnings.",new AcceptableValueRange<float>(.1f,5f)));
        enemyRadius = Config.Bind("Tracking","EnemyContextRadius",12f,new ConfigDescription("Exclude losses from pattern warnings when a loaded enemy is this close.",new AcceptableValueRange<float>(1,50)));
        watchLoss = Config.Bind("Patterns","WatchLoss",1000f,new ConfigDescription("Minimum loss in five minutes, plus three episodes across two objects.",new AcceptableValueRange<float>(1,1000000)));
        reviewLoss = Config.Bind("Patterns","ReviewLoss",4000f,new ConfigDescription("Minimum loss in five minutes, plus five episodes across three objects.",new AcceptableValueRange<float>(1,1000000)));
        firstStrikeLoss = Config.Bind("Strikes","FirstStrike60sLoss",1000f,new ConfigDescription("First strike: eligible loss across at least two distinct items within 60 seconds.",new AcceptableValueRange<float>(1,1000000)));
        secondStrikeLoss = Config.Bind("Strikes","SecondStrike60sLoss",5000f,new ConfigDescription("Second strike: cumulative eligible loss across at least two items within 60 seconds, followed by manual review. No automatic third strike.",new AcceptableValueRange<float>(1,1000000)));
        // Initial thresholds only; Update recopies them every frame with the ordering corrections.
        model.FirstStrikeLoss = firstStrikeLoss.Value; model.SecondStrikeLoss = secondStrikeLoss.Value;
        harmony = new Harmony(Guid);
        try {
            var run = RuntimeApi.Type("SemiFunc").GetMethod("RunIsLevel",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static,null,Type.EmptyTypes,null);
            if(run==null || run.ReturnType!=typeof(bool)) throw new MissingMethodException("SemiFunc.RunIsLevel");
            RuntimeApi.Host(); RuntimeApi.Type("Enemy"); if(AccessTools.Field(RuntimeApi.Type("PhysGrabObject"), "playerGrabbing")==null || AccessTools.Field(RuntimeApi.Type("ValuableObject"),"dollarValueCurrent")==null) throw new MissingMemberException("Required value/grabber fields unavailable");
            var added=RuntimeApi.Unique("PhysGrabObject","GrabPlayerAddRPC",new[]{typeof(int)});
            var removed=RuntimeApi.Unique("PhysGrabObject","GrabPlayerRemoveRPC",new[]{typeof(int)});
            var methods=RuntimeApi.Type("PhysGrabObjectImpactDetector").GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name=="BreakRPC" && m.ReturnType==typeof(void) && m.GetParameters().Any(p=>p.Name=="valueLost" && p.ParameterType==typeof(float)) && m.GetParameters().Any(p=>p.Name=="_loseValue" && p.ParameterType==typeof(bool))).ToArray();
            if(methods.Length!=1) throw new MissingMethodException("BreakRPC signature unavailable or ambiguous");
            var method=methods[0]; var parameters=method.GetParameters(); valueLostIndex=Array.FindIndex(parameters,p=>p.Name=="valueLost"); loseValueIndex=Array.FindIndex(parameters,p=>p.Name=="_loseValue"); damageInfoIndex=Array.FindIndex(parameters,p=>p.ParameterType.FullName=="Photon.Pun.PhotonMessageInfo");
            if(damageInfoIndex<0 || added.GetParameters().Last().ParameterType.FullName!="Photon.Pun.PhotonMessageInfo" || removed.GetParameters().Last().ParameterType.FullName!="Photon.Pun.PhotonMessageInfo") throw new MissingMethodException("Expected current RPC sender metadata signatures");
            // A postfix on the add RPC and a prefix on the remove RPC let each hook read the
            // grabber list while the grabber in question should be in it. Both hooks return early
            // otherwise. Prefix and postfix around BreakRPC bracket the original call, so values
            // before and after the hit can be compared.
            harmony.Patch(added,postfix:Hook("GrabAdded")); harmony.Patch(removed,prefix:Hook("GrabRemoved"));
            harmony.Patch(method,prefix:Hook("BeforeDamage"),postfix:Hook("AfterDamage"));
            ready=true; status="Ready; waiting for gameplay";
        } catch(Exception ex){ ready=false; status="Monitoring unavailable: "+ex.GetBaseException().Message; Logger.LogWarning(status); }
        Logger.LogInfo("RentaLia 0.21.1 loaded. F8 opens the panel.");
    }
    /// <summary>
    /// Looks up a private static hook by name, so renaming a hook breaks patching only at runtime.
    /// </summary>
    private static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(Plugin).GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic)); }
    /// <summary>
    /// Repeats the policy check and also requires the session and scene recorded by the last
    /// Update. A hook firing during a scene or session change before the next Update is therefore
    /// ignored.
    /// </summary>
    private bool CanObserve() { try { return active && ObservationPolicy.Allows(ready,monitoringEnabled.Value,RuntimeApi.InRoom(),RuntimeApi.Level(),RuntimeApi.Host(),allowClientObservation.Value) && RuntimeApi.SessionKey()==sessionKey && SceneManager.GetActiveScene().handle==(SceneHandle)scene; } catch(Exception ex){Error(ex);return false;} }
    /// <summary>
    /// Keeps the latest message for display and logs each distinct message among the first 30.
    /// </summary>
    private void Error(Exception ex){ detail="Observation unavailable: "+ex.GetBaseException().Message; if(loggedErrors.Count<30 && loggedErrors.Add(detail))Logger.LogWarning(detail); }
    /// <summary>
    /// The round is closed first because FinishRoundReview captures roster players into the journal
    /// before roster and identities are cleared. Clearing selected and the toast leaves no
    /// reference to actors from the old state.
    /// </summary>
    private void ResetData() { CancelPlayerActions(); FinishRoundReview("Observation reset, paused, disconnected, or scene changed", false); actorIdentities.Clear(); identityConflicts.Clear(); nextIdentityRead=0; rosterFresh=false; lastRosterUpdate=-1; nextRoster=0; model.Reset(); holds.Reset(); heldObjects.Clear(); notices.Clear(); releases.Clear(); roster.Clear(); lastBands.Clear(); toast=""; toastUntil=0; selected=0; detail=""; }
    /// <summary>
    /// Order matters: toggle, throttled save and player actions run even while observation is off.
    /// The try block then detects changes, manages the round journal, updates status and
    /// thresholds, shows one notice, refreshes the roster and holds once a second, and finally
    /// evaluates bands.
    /// </summary>
    private void Update() {
        if(toggle.Value.IsDown()) SetOpen(!open);
        SaveHistory(false);
        TickPlayerActions();
        try {
            int currentScene=(int)SceneManager.GetActiveScene().handle; bool inRoom=RuntimeApi.InRoom(); isHost=RuntimeApi.Host(); string currentSession=RuntimeApi.SessionKey();
            // The level is queried only when in a room and ready.
            bool canObserve=ObservationPolicy.Allows(ready,monitoringEnabled.Value,inRoom,inRoom&&ready&&RuntimeApi.Level(),isHost,allowClientObservation.Value);
            // Polled before change detection, so a round that ended just before a scene or session
            // change is still closed as complete, not as an incomplete reset.
            if(currentScene==scene && currentSession==sessionKey) PollRoundEnd();
            // A change of scene, session or eligibility resets all per-map data. Only a new
            // session gets a new history session ID and clears the prior-history announcements.
            if(currentScene!=scene || canObserve!=active || currentSession!=sessionKey){ if(currentSession!=sessionKey){ historySession=System.Guid.NewGuid().ToString("N"); historyNotified.Clear(); } ResetData(); scene=currentScene; active=canObserve; sessionKey=currentSession; nextRoster=0; }
            // Runs after a possible reset so a new journal opens under the new scene and session,
            // then checks at once whether that round has already ended.
            BeginRoundReview(scene,sessionKey); PollRoundEnd();
            status=!ready?status:!monitoringEnabled.Value?"Monitor disabled":active?(isHost?"Observing as host (local alerts)":"Observing as nonhost (local alerts; partial coverage)"):!inRoom?"Inactive: join a game to observe":(!isHost && !allowClientObservation.Value)?"Client observation disabled in config":"Waiting for a playable level";
            // The second threshold is raised to at least the first; for example, a first of 1000
            // and a second of 500 give 1000 for both.
            model.FirstStrikeLoss=firstStrikeLoss.Value; model.SecondStrikeLoss=Math.Max(firstStrikeLoss.Value,secondStrikeLoss.Value);
            // Notices are shown one at a time, each for 8 seconds, and only while observation is
            // active.
            if(active && notices.Count>0 && Time.unscaledTime>=toastUntil) { Notice n=notices.Dequeue(); toast=n.Message; toastActor=n.Actor; toastUntil=Time.unscaledTime+8; }
            model.WatchLoss=watchLoss.Value; model.ReviewLoss=Math.Max(watchLoss.Value,reviewLoss.Value);
            // Outside a room an empty roster counts as fresh, and nothing else in this Update
            // runs.
            if(!inRoom){ roster.Clear(); rosterFresh=true; lastRosterUpdate=Time.unscaledTime; return; }
            if(Time.unscaledTime<nextRoster)return; nextRoster=Time.unscaledTime+1;
            // A failed roster read marks the roster stale and skips hold refresh, identity linking
            // and evaluation for this second.
            try { RosterSync.Apply(roster, RuntimeApi.Players().Select(p=> new KeyValuePair<int,string>(Convert.ToInt32(RuntimeApi.Read(p,"ActorNumber")), Convert.ToString(RuntimeApi.Read(p,"NickName"))))); rosterFresh=true; lastRosterUpdate=Time.unscaledTime; } catch(Exception ex){ rosterFresh=false; Error(ex); return; }
            RefreshHeldItems();
            UpdateHistoryIdentities();
            CaptureRoundPlayers();
            if(!active)return;
            // Release records older than ReleaseSeconds are dropped, ending tentative attribution
            // for those items.
            foreach(int stale in releases.Where(p=>Time.unscaledTime-p.Value.At>releaseSeconds.Value).Select(p=>p.Key).ToArray())releases.Remove(stale);
            foreach(var player in roster) {
                Assessment assessment=model.Evaluate(player.Key,Time.unscaledTime); string previous; lastBands.TryGetValue(player.Key,out previous);
                // A band notice fires only for actors who already have a strike and whose band
                // rank rose since the last evaluation. Bands are still recorded for everyone.
                if(model.Strikes(player.Key).Length>0 && BandRank(assessment.Band)>BandRank(previous)) Notify(player.Value+": "+assessment.Band+" | "+assessment.Episodes+" episodes, $"+assessment.Loss.ToString("N0")+" loss. Review context (F8).", player.Key);
                lastBands[player.Key]=assessment.Band;
            }
        } catch(Exception ex){ active=false; ResetData(); Error(ex); status="Monitoring unavailable; see game log"; }
    }
    /// <summary>
    /// Accepts only RPCs whose last argument passes AcceptedMasterRpc. A new pickup removes any
    /// pending release for the item, so a later hit is not credited to the earlier releaser.
    /// </summary>
    private static void GrabAdded(Component __instance, object[] __args) {
        if (instance==null||!instance.CanObserve())return;
        try { if(!RuntimeApi.AcceptedMasterRpc(__args[__args.Length-1])) return; Component value=RuntimeApi.Get(__instance,"ValuableObject"); if(value) { instance.releases.Remove(value.GetInstanceID()); instance.ObservePickup(__instance,value,Convert.ToInt32(__args[0])); } } catch(Exception ex){ instance.Error(ex); }
    }
    /// <summary>
    /// Ends the hold and records a release only if the grabber is still listed. Shared is true when
    /// other grabbers were listed too, and BeforeDamage never credits a shared release.
    /// </summary>
    private static void GrabRemoved(Component __instance, object[] __args) {
        if(instance==null || !instance.CanObserve())return;
        try { if(!RuntimeApi.AcceptedMasterRpc(__args[__args.Length-1])) return; Component value=RuntimeApi.Get(__instance,"ValuableObject"); if(!value)return; int grabberId=Convert.ToInt32(__args[0]); Component grabber=RuntimeApi.Grabber(grabberId); if(!grabber)return; object avatar=RuntimeApi.Read(grabber,"playerAvatar"); var holders=RuntimeApi.Grabbers(__instance); if(!holders.Any(g=>g==grabber)) return; instance.holds.Release(RuntimeApi.Actor(avatar),value.GetInstanceID(),Time.unscaledTime,"Released"); instance.releases[value.GetInstanceID()]=new Release{Actor=RuntimeApi.Actor(avatar),Name=RuntimeApi.Name(avatar),At=Time.unscaledTime,Shared=holders.Count!=1}; } catch(Exception ex){ instance.Error(ex); }
    }
    /// <summary>
    /// Filters out rejected senders, hits with _loseValue false, non-finite or non-positive
    /// reports, and missing or dead objects. Credit then depends on the holder count: one holder is
    /// direct and eligible, several credit nobody, none credits a recent unshared releaser as
    /// tentative and not eligible. An enemy within the radius, or a failed enemy lookup, clears
    /// eligibility.
    /// </summary>
    private static void BeforeDamage(Component __instance, object[] __args, out DamageState __state) {
        __state=null; if (instance==null||!instance.CanObserve())return;
        try { if(!RuntimeApi.AcceptedMasterRpc(__args[instance.damageInfoIndex])) { instance.detail="Ignored damage RPC rejected by native sender validation"; return; } if(!(bool)__args[instance.loseValueIndex])return; double reported=Convert.ToDouble(__args[instance.valueLostIndex]); if(!BehaviorModel.Finite(reported)||reported<=0)return; Component value=RuntimeApi.Get(__instance,"ValuableObject"); if(!value)return;
            var state=new DamageState{ Value=value, Item=value.GetInstanceID(), ItemName=BehaviorModel.Clean(value.name.Replace("(Clone)","").Trim()), Reported=reported, Before=Convert.ToDouble(RuntimeApi.Read(value,"dollarValueCurrent")), Reason="Environment / unknown handler"};
            Component physical=RuntimeApi.Get(value,"PhysGrabObject"); if(!physical || (bool)RuntimeApi.Read(physical,"dead"))return; state.Physical=physical;
            var holders=RuntimeApi.Grabbers(physical);
            // The holder's identity is linked here, so RecordIncident can find it when this hit is
            // written to history.
            if(holders.Count==1){ object avatar=RuntimeApi.Read(holders[0],"playerAvatar"); state.Actor=RuntimeApi.Actor(avatar); state.Name=RuntimeApi.Name(avatar); instance.BindAvatarIdentity(avatar); state.DirectHolder=state.Actor>0; state.Eligible=state.DirectHolder; state.Reason="Loss while sole holder (cause unproven)"; }
            else if(holders.Count>1) state.Reason="Shared carry: no individual attribution";
            else { Release recent; if(instance.releases.TryGetValue(state.Item,out recent) && Time.unscaledTime-recent.At<=instance.releaseSeconds.Value && !recent.Shared){ state.Actor=recent.Actor; state.Name=recent.Name; state.Reason="Recent release: tentative handler; excluded from warnings"; } }
            if(state.Eligible) try { if(RuntimeApi.EnemyNearby(value.transform.position,instance.enemyRadius.Value)) { state.Eligible=false; state.Reason+="; nearby enemy, excluded from warnings"; } } catch(Exception ex){ state.Eligible=false; state.Reason+="; enemy context unavailable, excluded"; instance.Error(ex); }
            __state=state;
        } catch(Exception ex){ instance.Error(ex); }
    }
    /// <summary>
    /// Reads the value after the original method ran, and VerifiedLoss.Calculate compares it with
    /// the earlier value and the report. If no loss is verified, a nonhost records the reported
    /// figure as an ineligible client-report-only incident, while the host skips it. A verified
    /// loss is recorded with a host or client source label, and any strike it caused is announced.
    /// </summary>
    private static void AfterDamage(DamageState __state) {
        if(__state==null || instance==null || !instance.CanObserve())return;
        // Math.Max maps any negative actor to 0, the value shown as Unattributed.
        try { var state=__state; if(!state.Value){ instance.detail="Damage callback destroyed an item before value verification; event skipped"; return; } double after=Convert.ToDouble(RuntimeApi.Read(state.Value,"dollarValueCurrent")); bool destroyed=state.Physical && (bool)RuntimeApi.Read(state.Physical,"dead"); double loss=VerifiedLoss.Calculate(state.Before,after,state.Reported,destroyed); if(destroyed && loss>0) state.Reason+="; destruction observed, full pre-hit value counted"; if(!BehaviorModel.Finite(loss)||loss<=0) { if(!instance.isHost){ instance.RecordIncident(new Incident{At=Time.unscaledTime,Actor=Math.Max(0,state.Actor),Name=state.Name,Item=state.Item,ItemName=state.ItemName,Loss=state.Reported,Eligible=false,DirectHolder=state.DirectHolder,Source="client-report-only",Reason="Received damage report; local loss unverified; excluded from strikes. "+state.Reason}); instance.detail="Client report observed; no local decrease verified. Context only, no strike."; } else instance.detail="Damage callback seen; no immediate value decrease verified. Event skipped."; return; }
            Strike strike = instance.RecordIncident(new Incident{ At=Time.unscaledTime, Actor=Math.Max(0,state.Actor), Name=state.Name, Item=state.Item, ItemName=state.ItemName, DirectHolder=state.DirectHolder, Loss=loss, Eligible=state.Eligible, Reason=state.Reason, Source=instance.isHost?"host-verified":"client-verified"});
            // Strike 2 asks for manual review; any other number asks only for monitoring.
            if(strike!=null) instance.Notify(strike.Name+" ["+strike.Actor+"] STRIKE "+strike.Number+"/2: $"+strike.Loss.ToString("N0")+" eligible valuable loss."+(strike.Number==2?" MANUAL REVIEW REQUIRED (F8).":" Player flagged for monitoring (F8)."),strike.Actor);
            instance.detail="Last verified event: $"+loss.ToString("N0")+" | "+state.Reason;
        } catch(Exception ex){ instance.Error(ex); }
    }
    /// <summary>
    /// Queued for Update to show as a toast and written to the log right away.
    /// </summary>
    private void Notify(string message,int actor=0){notices.Enqueue(new Notice{Actor=actor,Message=message});Logger.LogInfo(message);}
    /// <summary>
    /// History is force-saved before monitoring is turned off, then all per-map data is reset.
    /// Zeroing nextRoster makes the next Update refresh the roster either way.
    /// </summary>
    private void SetMonitoring(bool value) { if(monitoringEnabled.Value==value)return; if(!value) SaveHistory(true); monitoringEnabled.Value=value; if(!value){ active=false; ResetData(); status="Monitor disabled"; } nextRoster=0; }
    /// <summary>
    /// Any other band, including null before the first evaluation, ranks 0.
    /// </summary>
    private static int BandRank(string band){return band=="Review incidents"?2:band=="Watch pattern"?1:0;}
    /// <summary>
    /// Saves history, restores the cursor through SetOpen, frees both textures, removes this
    /// plugin's patches and clears instance only if it still points here.
    /// </summary>
    private void OnDestroy() { active=false; SaveHistory(true); SetOpen(false); if(accentTexture)UnityEngine.Object.Destroy(accentTexture); ReleaseSignature(); if(harmony!=null)harmony.UnpatchSelf(); if(ReferenceEquals(instance,this))instance=null; }
    /// <summary>
    /// Opens a journal only while observing, when none is open and the scene and session are not
    /// the round already ended. roundNumber is incremented before use, so the first journal is
    /// number 1.
    /// </summary>
    private void BeginRoundReview(int currentScene, string currentSession) { if(!active||roundJournal!=null||(endedRoundScene==currentScene&&endedRoundSession==currentSession))return; roundJournal=new RoundJournal(++roundNumber,System.Guid.NewGuid().ToString("N"),currentSession,Time.unscaledTime,DateTime.UtcNow,isHost); }
    /// <summary>
    /// Conflicted actors are passed an empty ID and unlinked actors a null one, so neither is tied
    /// to a wrong identity in the report.
    /// </summary>
    private void CaptureRoundPlayers() { if(roundJournal==null)return; foreach(var player in roster){ string steam; actorIdentities.TryGetValue(player.Key,out steam); roundJournal.Player(player.Key,player.Value,identityConflicts.Contains(player.Key)?"":steam); } }
    /// <summary>
    /// Reads the game director's currentState by reflection and skips a destroyed director. The
    /// states Result, End and EndWait close the round as complete and remember its scene and
    /// session. Errors share the 30-message log limit.
    /// </summary>
    private void PollRoundEnd() {
        if(roundJournal==null || !active)return;
        try { object director=RuntimeApi.Read(RuntimeApi.Type("GameDirector"),"instance"); var source=director as Component; if(source!=null && !source)return; string state=Convert.ToString(RuntimeApi.Read(director,"currentState")); if(state=="Result" || state=="End" || state=="EndWait") { endedRoundScene=scene; endedRoundSession=sessionKey; FinishRoundReview("Native round phase: "+state,true); } }
        catch(Exception ex) { string message="Round-end detection unavailable: "+ex.GetBaseException().Message; if(loggedErrors.Count<30 && loggedErrors.Add(message))Logger.LogWarning(message); }
    }
    /// <summary>
    /// The journal is detached before Finish, so a later call cannot finish it twice. The report is
    /// written as Round_&lt;number&gt;_&lt;id&gt;.txt under the config folder, and a failed write
    /// is only logged and not retried.
    /// </summary>
    private void FinishRoundReview(string reason,bool complete) { if(roundJournal==null)return; CaptureRoundPlayers(); var journal=roundJournal; roundJournal=null; var report=journal.Finish(Time.unscaledTime,DateTime.UtcNow,reason,complete,holds); try { string folder=Path.Combine(BepInEx.Paths.ConfigPath,"RentaLia","RoundReviews"); Directory.CreateDirectory(folder); string path=Path.Combine(folder,"Round_"+report.Number+"_"+report.Id+".txt"); File.WriteAllText(path,report.Text); Logger.LogInfo("Round report saved: "+path); } catch(Exception ex){ Logger.LogWarning("Round report save failed: "+ex.Message); } }
}
}
