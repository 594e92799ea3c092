using System;
using System.IO;
using BepInEx;
using Xunit;

/// <summary>
/// Starts the plug-in once through the example's start, with standard output captured so that
/// tests can read the plug-in's log.
/// </summary>
public sealed class StartFixture
{
    public static readonly StringWriter Output = new StringWriter();
    public readonly BaseUnityPlugin Plugin;
    public readonly string StartLog;

    public StartFixture()
    {
        Console.SetOut(Output);
        Plugin = Start.Run();
        StartLog = Output.ToString();
    }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<StartFixture>
{
}
