/*
 * Tests three pieces of moderation logic directly, with no game running.
 * PlayerActionPolicy.Validate returns the message of the first check that fails, or null.
 * LobbyBanList holds bans only within one scope and asks for each actor's removal once.
 * RosterSync.Apply replaces the roster all at once and strips markup from names. Each fact builds
 * its own objects.
 */
using System.Collections.Generic;
using RentaLia;
using Xunit;

/// <summary>The rules behind removing players, the lobby ban list, local history and the roster.</summary>
public class ActionTests
{
    const string Id = "76561198000000011";

    [Fact]
    public void ValidateChecksHostPresenceSelfSessionIdentityAndActionInThatOrder()
    {
        var r = new PlayerActionRequest(2, Id, "s1", "Alice", PlayerAction.Kick);
        Assert.Equal("Only the current host can remove players.", PlayerActionPolicy.Validate(null, false, "s1", 2, Id, true));
        Assert.Equal("That player has left.", PlayerActionPolicy.Validate(null, true, "s1", 2, Id, true));
        Assert.Equal("That player has left.", PlayerActionPolicy.Validate(r, true, "s1", 3, Id, true));
        // The session is s2 here too, yet the self-removal message wins, so the self check runs
        // before the session check.
        Assert.Equal("You cannot remove yourself.", PlayerActionPolicy.Validate(r, true, "s2", 2, "x", true));
        Assert.Equal("Lobby or host changed. Select the player again.", PlayerActionPolicy.Validate(r, true, "s2", 2, "x", false));
        Assert.Equal("Player identity changed or is unavailable.", PlayerActionPolicy.Validate(r, true, "s1", 2, "76561198000000012", false));
        Assert.Equal("Unknown action.", PlayerActionPolicy.Validate(new PlayerActionRequest(2, Id, "s1", "Alice", (PlayerAction)7), true, "s1", 2, Id, false));
        Assert.Null(PlayerActionPolicy.Validate(r, true, "s1", 2, Id, false));
        Assert.Equal("block", PlayerActionPolicy.NativeAction(PlayerAction.PermanentBan));
    }

    [Fact]
    public void LobbyBansHoldOnlyWithinTheirScopeAndRemoveEachActorOnce()
    {
        var bans = new LobbyBanList();
        bans.Add(Id); Assert.False(bans.Any);
        bans.SetScope("room:1"); bans.Add(Id); bans.Add("123");
        // Only the valid Steam id leads to a removal. The id 123 does not, and actor 0 never does.
        Assert.True(bans.ShouldRemove(Id, 2)); Assert.False(bans.ShouldRemove("123", 2)); Assert.False(bans.ShouldRemove(Id, 0));
        // MarkSent stops repeat requests only for actor 2. The same id under a new actor number,
        // 5, is asked for again.
        bans.MarkSent(2); Assert.False(bans.ShouldRemove(Id, 2)); Assert.True(bans.ShouldRemove(Id, 5));
        bans.SetScope("room:1"); Assert.True(bans.Any);
        bans.SetScope("room:2"); Assert.False(bans.Any); Assert.False(bans.ShouldRemove(Id, 5));
    }

    [Fact]
    public void RosterIsReplacedOnlyWhenEverySeatIsValid()
    {
        var roster = new Dictionary<int, string> { { 1, "Host" } };
        Assert.Throws<System.ArgumentException>(() => RosterSync.Apply(roster, new[] { new KeyValuePair<int, string>(2, "Alice"), new KeyValuePair<int, string>(0, "Bad") }));
        Assert.Throws<System.ArgumentException>(() => RosterSync.Apply(roster, new[] { new KeyValuePair<int, string>(2, "Alice"), new KeyValuePair<int, string>(2, "Again") }));
        Assert.Equal("Host", Assert.Single(roster).Value);
        RosterSync.Apply(roster, new[] { new KeyValuePair<int, string>(2, "<b>Al\nice</b>") });
        // The whole roster was replaced, so seat 1 is gone. The name lost its angle brackets and
        // line break: <b>Al\nice</b> becomes bAlice/b.
        Assert.Equal("bAlice/b", roster[2]); Assert.False(roster.ContainsKey(1));
    }
}
