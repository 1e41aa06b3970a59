using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using StandIn;
using UnityEngine;

namespace DragUI.Host;

/// <summary>
/// Does the loader's and the game's part: sets the stand-in up, creates the plug-in found by its
/// [BepInPlugin] attribute, calls Load(), runs the frame loop and plays the input lines.
/// </summary>
public sealed class Driver
{
    private readonly BasePlugin _plugin;

    public string ConfigFolder { get; }
    public string SoundFile { get; }

    public Driver(string configFolder, string server, string? character = null, string? session = null,
        string product = "VRising")
    {
        ConfigFolder = Path.GetFullPath(configFolder);
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        SoundFile = Path.Combine(ConfigFolder, "alarm.wav");
        SetOutputPath(SoundFile);

        Engine.Start();
        Engine.ProductName = product;
        // The same server keeps the same session guid from run to run unless one is given.
        session ??= new Guid(MD5.HashData(Encoding.UTF8.GetBytes(server))).ToString();
        Game.Start(server, session, character ?? "Vampire");

        var type = Assembly.Load("DragUI").GetTypes()
            .First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        _plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true)!;
        _plugin.Load();
    }

    [DllImport("winmm.dll")]
    private static extern void SetOutputPath(string path);

    /// <summary>One frame: the game's systems, the coroutines, the pointer, then the destroys.</summary>
    public void Frame()
    {
        Engine.BeginFrame();
        Game.UpdateSystems(Time.realtimeSinceStartupAsDouble);
        Engine.StepCoroutines();
        Engine.HandlePointer();
        Engine.EndFrame();
    }

    public void Wait(double seconds)
    {
        for (var i = Math.Max(1, (int)Math.Ceiling(seconds / Engine.FrameSeconds)); i > 0; i--) Frame();
    }

    public void Server(string text)
    {
        Game.ServerSays(text);
        Frame();
    }

    /// <summary>Moves the mouse to the centre of the visible button with that label, presses and releases.</summary>
    public void Click(string label)
    {
        if (!Engine.TryFindButton(label, out var centre))
            throw new InvalidOperationException($"No visible button '{label}'.");
        Mouse(centre.x, centre.y);
        Down();
        Up();
    }

    public void Mouse(float x, float y) { Engine.MoveMouse(x, y); Frame(); }
    public void Down() { Engine.MouseDown(); Frame(); }
    public void Scroll(float notches) { Engine.Scroll(notches); Frame(); }
    public void Up() { Engine.MouseUp(); Frame(); }
    public void Type(string text) { Engine.TypeText(text); Frame(); }
    public void Enter() { Engine.PressEnter(); Frame(); }

    /// <summary>A key, optionally with modifiers: "F7" or "Ctrl+Alt+Shift+K".</summary>
    public void Key(string spec)
    {
        var keys = spec.Split('+').Select(part => part switch
        {
            "Ctrl" => KeyCode.LeftControl,
            "Alt" => KeyCode.LeftAlt,
            "Shift" => KeyCode.LeftShift,
            _ => Enum.Parse<KeyCode>(part, true),
        }).ToArray();
        Engine.PressKeys(keys);
        Frame();
    }

    /// <summary>The visible UI: each active text, indented by depth.</summary>
    public string Show() =>
        string.Join("\n", Engine.VisibleTexts().Select(t => new string(' ', t.depth * 2) + t.text));

    /// <summary>Leaves the world (the game's teardown runs), then unloads the plug-in.</summary>
    public void Quit()
    {
        Game.Leave();
        Frame();
        _plugin.Unload();
        Frame();
        Console.WriteLine("host: plug-in unloaded.");
    }

    /// <summary>Plays one input line; false on `quit`.</summary>
    public bool Run(string line)
    {
        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line[..space];
        var rest = space < 0 ? string.Empty : line[(space + 1)..];
        switch (verb)
        {
            case "wait": Wait(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "server": Server(rest); break;
            case "click": Click(rest); break;
            case "mouse":
                var xy = rest.Split(' ');
                Mouse(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "scroll": Scroll(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "down": Down(); break;
            case "up": Up(); break;
            case "key": Key(rest); break;
            case "type": Type(rest); break;
            case "enter": Enter(); break;
            case "show": Console.WriteLine(Show()); break;
            case "quit": Quit(); return false;
            case "": break;
            default: Console.WriteLine($"unknown input: {line}"); break;
        }
        return true;
    }
}
