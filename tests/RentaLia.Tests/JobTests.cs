/*
 * Runs the plugin end to end through Session, which drives the console host with text commands
 * such as press, click, grab, hit, wait and screen, and returns what the host prints. Level starts
 * a level with the default players. Run feeds commands in order and returns their output. Log,
 * Config, Quit and Start expose the host's log, its config folder and a restart. Session keeps
 * state across calls: selected tabs and players, held objects and game time. The order of commands
 * in each Run therefore matters.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>One test a job, through the plugin as the console host loads and drives it.</summary>
public class JobTests
{
    [Fact]
    public void LoadsAndPatchesTheGame()
    {
        // Harmony's owner list on BreakRPC must contain the plugin's id, which proves the patch
        // was applied.
        using var s = new Session().Level();
        Assert.Contains("RentaLia 0.21.1 loaded. F8 opens the panel.", s.Log);
        Assert.DoesNotContain("Monitoring unavailable", s.Log);
        Assert.Contains("selvolor.repo.hostmonitor", Harmony.GetPatchInfo(typeof(PhysGrabObjectImpactDetector).GetMethod("BreakRPC")).Owners);
    }

    [Fact]
    public void WithoutTheGamesTypesMonitoringIsUnavailableAndNothingIsPatched()
    {
        // Starts the console host as a separate dotnet process with --no-game, so the game's types
        // never load.
        var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\" --no-game") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
        using var host = Process.Start(start);
        // Closing stdin after the script lets the host read quit and exit. ReadToEnd runs before
        // WaitForExit so a full output pipe cannot stall the child.
        host.StandardInput.WriteLine("press F8\nscreen\nhost\nquit"); host.StandardInput.Close();
        string text = host.StandardOutput.ReadToEnd(); host.WaitForExit();
        Assert.Contains("Monitoring unavailable: Game type unavailable: SemiFunc", text);
        Assert.Contains("Unavailable   F8 / Close", text);
        Assert.Contains("The game's types are not loaded", text);
    }

    [Fact]
    public void F8OpensAndClosesThePanelAndRestoresTheCursor()
    {
        using var s = new Session().Level();
        // An empty screen means no panel is drawn until the toggle key is pressed.
        Assert.Equal("", s.Run("screen").Trim());
        Assert.Contains("[Monitor]", s.Run("press F8", "screen"));
        // While the panel is open the cursor is unlocked. Closing the panel puts the lock back.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Equal("", s.Run("press F8", "screen").Trim());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void MonitorCanBeDisabledAndEnabledAndKeepsTheSetting()
    {
        using var s = new Session().Level();
        Assert.Contains("Monitoring   F8 / Close", s.Run("press F8", "screen"));
        // The grab and the 600 hit happen while monitoring is off, so nothing may be recorded for
        // them.
        var screen = s.Run("click Disable Monitor", "grab Alice Vase", "hit Vase 600", "click Monitor", "screen");
        Assert.Contains("Disabled   F8 / Close", screen); Assert.Contains("DISABLED", screen); Assert.Contains("No damage recorded.", screen);
        // The Enabled setting is written to the config file, so it outlasts this session.
        Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(s.Config, "selvolor.repo.hostmonitor.cfg")));
        // The wait of one second comes before the screen, so the enabled state shows up on the
        // next frame.
        Assert.Contains("Monitoring   F8 / Close", s.Run("click Enable Monitor", "wait 1", "screen"));
    }

    [Fact]
    public void RosterListsPlayersAndSearchesByNameOrActor()
    {
        using var s = new Session().Level();
        var all = s.Run("press F8", "screen");
        Assert.Contains("Alice", all); Assert.Contains("Bob", all); Assert.Contains("CONNECTED", all);
        var bob = s.Run("type bo", "screen");
        // The search text is echoed in angle brackets. The filter matches names by substring, so
        // bo keeps Bob and hides Alice.
        Assert.Contains("<bo>", bob); Assert.Contains("Bob", bob); Assert.DoesNotContain("Alice", bob);
        // Typing 2 finds Alice by her actor number.
        Assert.Contains("Alice", s.Run("type 2", "screen"));
        Assert.Contains("No matches.", s.Run("type zz", "screen"));
    }

    [Fact]
    public void HoldTimersRunWhileHeldAndStopOnRelease()
    {
        using var s = new Session().Level();
        var held = s.Run("grab Alice Vase", "wait 3", "press F8", "click Holds", "screen");
        // After three seconds of holding, both the hold timer and the time since pickup read
        // 00:03.
        Assert.Contains("Alice / Vase   00:03", held); Assert.Contains("HOLDING / Pickup observed 00:03 ago", held);
        var released = s.Run("drop Alice Vase", "wait 5", "screen");
        // On release the hold timer freezes at 00:03, while the time since pickup keeps counting:
        // 3 + 5 = 8 seconds.
        Assert.Contains("Alice / Vase   00:03", released); Assert.Contains("Released / Pickup observed 00:08 ago", released);
    }

    [Fact]
    public void DamageGoesToTheSoleHolderAndOtherwiseStaysUnassigned()
    {
        using var s = new Session().Level();
        // The Vase hit lands while Alice alone holds it, so it is hers. The Clock is held by two
        // players when hit, and the Lamp is hit after Bob drops it. Neither of those two goes to a
        // sole holder.
        s.Run("valuable Lamp 1000", "grab Alice Vase", "hit Vase 500", "grab Alice Clock", "grab Bob Clock", "hit Clock 300", "drop Alice Clock", "drop Bob Clock", "grab Bob Lamp", "drop Bob Lamp", "hit Lamp 200");
        Assert.Contains("Vase is now worth $4500", s.Run("hit Vase 100 from Bob"));
        var all = s.Run("press F8", "click Valuables", "screen");
        // The $300 Clock hit and the $200 Lamp hit make up the $500 unassigned loss. Alice keeps
        // the $500 Vase loss.
        Assert.Contains("Unassigned verified loss: $500", all); Assert.Contains("Alice [2] / -$500", all); Assert.Contains("$1,000", all);
        var bob = s.Run("click Bob", "click Close options", "screen");
        // Bob's Lamp loss shows only as tentative release loss, never as held damage.
        Assert.Contains("Tentative release loss: $200", bob); Assert.Contains("No damage recorded.", bob);
        // Bob leaves while holding the Clock, so the later $100 hit has no one to be credited to.
        Assert.Contains("Unattributed / $100", s.Run("grab Bob Clock", "leave Bob", "hit Clock 100", "click All players", "click Activity", "screen"));
        // Under de-DE a comma is the decimal mark. The expected $10 = 10.5 − 0.5 shows that the
        // amounts are parsed and printed without the current culture. The finally block restores
        // the culture for the other tests.
        var culture = CultureInfo.CurrentCulture; CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.Contains("Cup is now worth $10" + Environment.NewLine, s.Run("valuable Cup 10.5", "hit Cup 0.5")); } finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void StrikesRaiseAlertsAndTheSecondAsksForReview()
    {
        using var s = new Session().Level();
        var first = s.Run("grab Alice Vase", "grab Alice Clock", "hit Vase 600", "hit Clock 700", "screen");
        // Losses of 600 and 700 on two items within the window add up to $1,300 and give the first
        // strike.
        Assert.Contains("Alice [2] STRIKE 1/2: $1,300 eligible valuable loss. Player flagged for monitoring (F8).", first);
        Assert.Contains("LOCAL ACTIVITY ALERT", first);
        // Another $4000 on the Vase raises the running total to $5,300 and gives the second and
        // last strike.
        Assert.Contains("Alice [2] STRIKE 2/2: $5,300 eligible valuable loss. MANUAL REVIEW REQUIRED (F8).", s.Run("hit Vase 4000"));
        // Twenty seconds later the on-screen alert is gone.
        Assert.DoesNotContain("LOCAL ACTIVITY ALERT", s.Run("wait 20", "screen"));
        Assert.Contains("Manual review required / $5,300 / 2 items in 60s", s.Run("press F8", "click Alice", "click Close options", "screen"));
    }

    [Fact]
    public void MonitorValuablesAndActivityTabsShowTheDamage()
    {
        using var s = new Session().Level();
        var monitor = s.Run("grab Alice Vase", "hit Vase 600", "press F8", "screen");
        Assert.Contains("SESSION TELEMETRY", monitor); Assert.Contains("Alice   -$600", monitor);
        var valuables = s.Run("click Valuables", "screen");
        Assert.Contains("VALUABLE DAMAGE / CURRENT MAP", valuables); Assert.Contains("1 damaged objects / 1 events / $0 unverified reports", valuables);
        var activity = s.Run("click Activity", "screen");
        Assert.Contains("Alice [2] / $600 / ", activity); Assert.Contains("Vase | ELIGIBLE | Loss while sole holder (cause unproven)", activity);
    }

    [Fact]
    public void HostKicksAPlayerButNotItselfAndNeedsTheModerationPlugin()
    {
        using var s = new Session().Level();
        // Kicking takes a selection, a one-second wait, Kick, and then a confirmation. Only after
        // the confirmation is the kick sent.
        var kicked = s.Run("press F8", "click Alice", "wait 1", "click Kick", "screen", "click Confirm kick", "wait 1");
        Assert.Contains("Kick this player? They can rejoin.", kicked); Assert.Contains("Alice: kick sent.", kicked);
        Assert.DoesNotContain(PhotonNetwork.PlayerList, p => p.NickName == "Alice");
        // Selecting the host's own row must refuse the action.
        Assert.Contains("You cannot remove yourself.", s.Run("click Host", "wait 1", "screen"));
        // Reloading the level without the moderation plugin makes every removal unavailable.
        s.Level(moderation: false);
        Assert.Contains("MurphysLavv moderation menu is not loaded.", s.Run("press F8", "click Bob", "wait 1", "screen"));
    }

    [Fact]
    public void LobbyAndPermanentBansRemoveThePlayerAgainOnRejoin()
    {
        using var s = new Session().Level();
        s.Run("press F8", "click Alice", "wait 1", "click Ban this lobby", "click Confirm lobby ban", "click Bob", "wait 1", "click Permanent ban", "click Confirm permanent ban", "wait 1");
        // A lobby ban only removes the player. A permanent ban also saves a block before removing.
        Assert.Contains("Alice: lobby ban sent.", s.Log); Assert.Contains("Bob: permanent block saved; removal sent.", s.Log);
        var rejoin = s.Run("join Alice 76561198000000011", "join Bob 76561198000000012", "wait 2");
        // Both players come back under new actor numbers and are removed again. Bob's permanent
        // block also places him on the lobby ban list.
        Assert.Contains("Lobby ban rejoin: Alice: lobby ban sent.", rejoin); Assert.Contains("Lobby ban rejoin: Bob: lobby ban sent.", rejoin);
        Assert.Single(PhotonNetwork.PlayerList);
        // The saved block line is the Steam id, a tab and 0.
        Assert.Contains("76561198000000012\t0", File.ReadAllText(Path.Combine(s.Config, "LateJoinPlus", "blocked.txt")));
    }

    [Fact]
    public void HistoryIsSavedAndShownInTheNextGame()
    {
        using var s = new Session().Level();
        // The strike arises from this play, and quitting writes it to the history file, which
        // starts with its format header.
        s.Run("grab Alice Vase", "grab Alice Clock", "hit Vase 600", "hit Clock 700"); s.Quit();
        Assert.StartsWith("MurphysPlayerHistoryV1\n", File.ReadAllText(Path.Combine(s.Config, "RentaLia", "player_history.tsv")));
        var profiles = s.Start().Run("press F8", "click History", "screen");
        // Only one strike is recorded because the two hits make one strike in one session.
        Assert.Contains("History loaded locally", profiles); Assert.Contains("[Alice / ", profiles); Assert.Contains("1 recorded strikes in 1 strike-bearing observation sessions]", profiles);
        var alice = s.Run("click Alice /", "screen");
        // The $700 Clock hit is the incident that crossed the threshold, so it carries STRIKE 1.
        Assert.Contains("Alice / 76561198000000011", alice); Assert.Contains("$700 / host-verified / STRIKE 1", alice);
        Assert.Contains("No saved history.", s.Run("click Delete this local history", "click All saved profiles", "screen"));
        // Once recording is paused, the button offers to resume.
        Assert.Contains("[Resume history recording]", s.Run("click Pause history recording", "screen"));
    }

    [Fact]
    public void RoundResultWritesTheRoundReport()
    {
        using var s = new Session().Level();
        var log = s.Run("grab Alice Vase", "hit Vase 600", "phase Result");
        // The report path is taken from the single log line that announces the save.
        var path = log.Split('\n').Single(l => l.Contains("Round report saved: ")).Split("Round report saved: ")[1].Trim();
        var report = File.ReadAllText(path);
        Assert.Contains("ROUND 1 / FINAL DAMAGE REVIEW", report); Assert.Contains("Round-end snapshot / Native round phase: Result", report);
        Assert.Contains("Alice [actor 2]", report); Assert.Contains("Vase [", report);
        // A disconnect, hosting again and a new level must not write another report.
        Assert.DoesNotContain("Round report saved", s.Run("disconnect", "host B", "level"));
    }

    [Fact]
    public void SettingsAreReadFromTheConfigFileAndClamped()
    {
        using var s = new Session();
        Directory.CreateDirectory(s.Config);
        // The config is written before Level, so the plugin reads these values at load. The toggle
        // key becomes F9, the first-strike loss becomes $300, and ReleaseSeconds is set out of
        // range at 99.
        File.WriteAllText(Path.Combine(s.Config, "selvolor.repo.hostmonitor.cfg"), "[Display]\nToggleKey = F9\n[Strikes]\nFirstStrike60sLoss = 300\n[Tracking]\nReleaseSeconds = 99\n");
        s.Level();
        Assert.Contains("S1 $300 / --", s.Run("press F9", "screen"));
        // The out-of-range 99 is clamped to 5 and written back to the file.
        Assert.Contains("ReleaseSeconds = 5\n", File.ReadAllText(Path.Combine(s.Config, "selvolor.repo.hostmonitor.cfg")));
        File.WriteAllText(Path.Combine(s.Config, "selvolor.repo.hostmonitor.cfg"), "[Display]\nToggleKey = NoSuchKey\n");
        // An unknown key name falls back to F8.
        Assert.Contains("SESSION TELEMETRY", s.Level().Run("press F8", "screen"));
    }

    [Fact]
    public void QuitUnpatchesTheGameAndSavesTheRound()
    {
        using var s = new Session().Level();
        s.Run("grab Alice Vase", "hit Vase 600"); s.Quit();
        Assert.Contains("Round report saved", s.Log);
        // GetPatchInfo may give null once nothing is patched, so an empty array stands in for its
        // owner list.
        Assert.DoesNotContain("selvolor.repo.hostmonitor", Harmony.GetPatchInfo(typeof(PhysGrabObjectImpactDetector).GetMethod("BreakRPC"))?.Owners.ToArray() ?? new string[0]);
        Assert.True(File.Exists(Path.Combine(s.Config, "RentaLia", "player_history.tsv")));
    }
}
