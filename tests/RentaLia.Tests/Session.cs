using System;
using System.IO;
using Host;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The console host, started in a new config folder and driven by typed commands, as a user would.</summary>
sealed class Session : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "rentalia-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new StringWriter();
    private GameHost host;
    public string Config => Path.Combine(Root, "config");
    public string Log => output.ToString();

    public Session Start(bool moderation = true) { host?.Dispose(); host = new GameHost(output, Config, moderation); return this; }
    /// <summary>Host of a level with Alice (actor 2) and Bob (actor 3), a $5,000 Vase and a $3,000 Clock.</summary>
    public Session Level(bool moderation = true) { Start(moderation).Run("host", "level", "join Alice 76561198000000011", "join Bob 76561198000000012", "valuable Vase 5000", "valuable Clock 3000", "wait 1"); return this; }
    /// <summary>What the commands printed.</summary>
    public string Run(params string[] lines) { int from = output.GetStringBuilder().Length; foreach (var line in lines) host.Execute(line); return output.ToString().Substring(from); }
    public void Quit() => host.Dispose();
    public void Dispose() { host?.Dispose(); try { Directory.Delete(Root, true); } catch (IOException) { } }
}
