// Test helpers: a fresh scene as the example builds it, frames with keys held, and the built
// example run as a process with its arguments and input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    public static StringWriter Log;

    /// <summary>The example's scene after its first frame, with a fixed seed and the log captured.</summary>
    public static void NewGame()
    {
        NewScene();
        UnityEngine.Random.InitState(7);
        Game.BuildScene();
        Host.RunFrame();
    }

    public static void NewScene()
    {
        Host.NewScene();
        Console.SetOut(Log = new StringWriter());
    }

    /// <summary>Started as host, as -host does, until the player holds its ball and has its dog.</summary>
    public static PlayerMove StartHost()
    {
        NewGame();
        NetworkManager.singleton.StartHost();
        Frames(70);
        return UnityEngine.Object.FindObjectsByType<PlayerMove>(FindObjectsSortMode.None).Single();
    }

    public static void Frames(int count, params KeyCode[] keys)
    {
        for (int i = 0; i < count; i++) Host.RunFrame(keys);
    }

    public static Tilemap Map => GameObject.Find("Map").GetComponent<Tilemap>();
    public static TileBase Grass => Resources.Load<AnimatedTile>("GrassTile");
    public static TileBase Water => Resources.Load<AnimatedTile>("WaterTile");

    /// <summary>Lays one tile on the square of cells within radius of the centre cell.</summary>
    public static void Paint(int centreX, int centreY, int radius, TileBase tile)
    {
        for (int x = centreX - radius; x <= centreX + radius; x++)
            for (int y = centreY - radius; y <= centreY + radius; y++)
                Map.SetTile(new Vector3Int(x, y, 0), tile);
    }

    public static int Count(string text) => Regex.Matches(Log.ToString(), Regex.Escape(text)).Count;

    public static string Run(string arguments, string input)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (string argument in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>The maps the example printed, each a hundred rows from the top (y 49) down.</summary>
    public static List<string[]> Maps(string output)
    {
        List<string[]> maps = new List<string[]>();
        List<string> rows = new List<string>();
        foreach (string line in output.Split('\n'))
        {
            if (line.Length != 100 || !line.All(c => ".~PDo ".Contains(c))) rows.Clear();
            else if (rows.Count == 99) { rows.Add(line); maps.Add(rows.ToArray()); rows.Clear(); }
            else rows.Add(line);
        }
        return maps;
    }

    public static char Cell(string[] map, double x, double y) => map[49 - (int)Math.Floor(y)][(int)Math.Floor(x) + 50];

    /// <summary>The world point in a log line such as "spawned at (3.50, -1.50, 0.00)".</summary>
    public static (double x, double y) Point(string output, string before)
    {
        Match match = Regex.Match(output, Regex.Escape(before) + @" \((-?[\d.]+), (-?[\d.]+), ");
        Assert.True(match.Success, before);
        return (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }
}
