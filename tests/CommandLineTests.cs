// The start flags, through the built example run as a process.
using System;
using System.Text.RegularExpressions;
using Xunit;

public class CommandLineTests
{
    [Fact]
    public void HostSpawnsPlayerOnGrassThenBallThenDogOnGrassNearIt()
    {
        // Run feeds these lines to the process's standard input; Maps then returns the two printed
        // maps in order, the first asked for before the waits and the second after them.
        string output = Play.Run("-host", "map\nwait 70\nN\nmap\n");
        var maps = Play.Maps(output);
        var player = Play.Point(output, "Player 0 spawned at");
        var dog = Play.Point(output, "Dog spawn position:");
        // Cell turns a world point into a row and column of a printed map: a player at (3.50,
        // -1.50) reads row 49 - (-2) = 51, column 3 + 50 = 53.
        Assert.Equal('.', Play.Cell(maps[0], player.x, player.y));
        Assert.Equal('.', Play.Cell(maps[0], dog.x, dog.y));
        // The dog must spawn within two units of the player on each axis.
        Assert.True(Math.Abs(dog.x - player.x) <= 2 && Math.Abs(dog.y - player.y) <= 2);
        Assert.Equal('P', Play.Cell(maps[1], player.x, player.y));
        // Comparing first occurrences in the log fixes the order: the ball's line must come before
        // the dog's.
        Assert.True(output.IndexOf("Ball spawned and assigned to player 0") < output.IndexOf("Dog spawned and assigned to player 0"));
        Assert.Contains("HasBall: True", output);
        Assert.Contains("myDogGameObject: Dog(Clone)", output);
    }

    [Theory]
    [InlineData("-server")]
    [InlineData("-batchmode -nographics")]
    public void DedicatedServerMakesTheMapAndNoPlayer(string arguments)
    {
        string output = Play.Run(arguments, "wait 60\n");
        Assert.Contains("Dog Game Server Started", output);
        Assert.Contains("Generated map with 5 lakes", output);
        Assert.DoesNotContain("spawned at", output);
        Assert.DoesNotContain("Client Started", output);
    }

    [Fact]
    public void BatchModeAppliesHeadlessFixesAndRunsFramesOfAThirtiethSecond()
    {
        // 91 frames in all, the first one included, so the P key prints the time 91/30 s.
        string output = Play.Run("-batchmode -server -client localhost", "wait 89\nP\n");
        Assert.Contains("Headless fixes applied", output);
        // 91/30 is 3.0333..., which prints as 3.03.
        Assert.Contains("Time.time: 3.03", output);
    }

    [Fact]
    public void ClientJoinsTheServerAsConnection1AndGetsBallAndDog()
    {
        string output = Play.Run("-server -client localhost", "wait 70\nN\n");
        Assert.Contains("Connecting to localhost", output);
        Assert.Contains("Player 1 spawned at", output);
        Assert.Contains("myBall: Ball(Clone), myDogGameObject: Dog(Clone)", output);
    }

    [Fact]
    public void ClientAloneFindsNoServer()
    {
        string output = Play.Run("-client localhost", "wait 10\n");
        Assert.Contains("Client could not connect to localhost", output);
        Assert.DoesNotContain("spawned at", output);
    }

    [Theory]
    [InlineData("-port 9000 -host", "kcp://localhost:9000")]
    [InlineData("-port 99999 -host", "kcp://localhost:7777")]
    public void PortBeforeTheStartFlagSetsTheKcpPort(string arguments, string address)
    {
        // 99999 is above 65535, the largest port number, so the second case expects the default
        // 7777 to stay.
        Assert.Contains("Server listening on " + address, Play.Run(arguments, ""));
    }

    [Fact]
    public void SecondStartFlagWarnsAndStartsNothing()
    {
        string output = Play.Run("-host -server", "");
        Assert.Contains("Warning: Server already started.", output);
        // Single demands exactly one start line, so the second flag must not start a second
        // server.
        Assert.Single(Regex.Matches(output, "Dog Game Server Started"));
    }
}
