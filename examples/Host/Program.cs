// The example host: plays the loader's and the game's part. Given a game folder, it loads the
// plugin as BepInEx does, creates a radio, a golf cart with a box cargo bed and the lobby, runs the
// frame loop and answers one typed command a line on standard input.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using CrackRadio;
using Mirror;
using Steamworks;
using UnityEngine;

if (args.Length < 1) { Console.Error.WriteLine("usage: dotnet run --project examples/Host -- <game folder>"); return 1; }
var world = new World(args[0]);
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";) Console.WriteLine(world.Do(line.Trim()));
return 0;

public sealed class World
{
    public readonly Radio Radio;
    public readonly CartCargoBed Bed;
    public readonly SteamLobby Lobby;
    /// <summary>The port that `host` listens on and `join` connects to, on 127.0.0.1.</summary>
    public static int Port => int.TryParse(Environment.GetEnvironmentVariable("CRACKRADIO_PORT"), out var p) ? p : 7777;

    public World(string gameFolder)
    {
        Paths.GameRootPath = Path.GetFullPath(gameFolder);
        Chainloader.Load<Plugin>(new GameObject("BepInEx_Manager"));

        Radio = Spawn<Radio>("Radio");
        var box = Radio.gameObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0, 0.05f, 0);
        box.size = new Vector3(0.4f, 0.3f, 0.2f);

        Bed = Cart(true, CartCargoBed.CargoKind.Box);
        Lobby = new GameObject("SteamLobby").AddComponent<SteamLobby>();

        // Let the plugin load its stations before taking commands.
        var end = DateTime.UtcNow.AddSeconds(60);
        do { Engine.Frame(); Thread.Sleep(1); } while (Engine.Busy && DateTime.UtcNow < end);
    }

    /// <summary>A golf cart whose cargo bed has four slots on the bed and two up on a shelf, over a board when asked.</summary>
    public static CartCargoBed Cart(bool board, CartCargoBed.CargoKind kind)
    {
        var cart = new GameObject("GolfCart").AddComponent<GolfCart>().transform;
        cart.position = new Vector3(10, 0, 5);
        cart.rotation = Quaternion.Euler(0, 30, 0);
        if (board)
        {
            var box = new GameObject("ShelfBoard").AddComponent<BoxCollider>();
            box.transform.parent = cart;
            box.transform.localPosition = new Vector3(0, 1.1f, -0.4f);
            box.size = new Vector3(1, 0.05f, 0.5f);
        }
        var bed = new GameObject("CargoBed");
        bed.transform.parent = cart;
        bed.transform.localPosition = new Vector3(0, 0.4f, -0.8f);
        // Four slots on the bed, two more up on the shelf.
        for (int i = 0; i < 6; i++)
        {
            var slot = new GameObject("Slot" + i).transform;
            slot.parent = bed.transform;
            slot.localPosition = i < 4 ? new Vector3(-0.45f + 0.3f * i, 0.2f, 0) : new Vector3(-0.2f + 0.4f * (i - 4), 0.9f, 0.4f);
        }
        var made = bed.AddComponent<CartCargoBed>();
        made.Accepts = kind;
        return made;
    }

    public static T Spawn<T>(string name) where T : Component, new()
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkIdentity>();
        return go.AddComponent<T>();
    }

    public void Wait(double seconds)
    {
        for (var end = Time.unscaledTime + seconds; Time.unscaledTime < end; Thread.Sleep(10)) Engine.Frame();
    }

    public string Do(string line)
    {
        var word = line.Split(' ')[0];
        var rest = line.Substring(word.Length).Trim();
        string answer;
        switch (word)
        {
            case "wait": Wait(double.Parse(rest)); answer = "waited " + rest + " s"; break;
            case "on": case "off": Radio.NetworkisOn = word == "on"; answer = "radio " + word; break;
            case "next": Radio.OnUseStart(); answer = "station " + Radio.Networkstation; break;
            case "station": Radio.CmdSetStation(int.Parse(rest)); answer = "station " + Radio.Networkstation; break;
            case "status": Engine.Frame(); answer = Status(); break;
            case "host": NetworkServer.Listen(Port); NetworkClient.ConnectHost(); answer = "hosting on 127.0.0.1:" + Port; break;
            case "join": NetworkClient.Connect("127.0.0.1", Port); answer = "joined 127.0.0.1:" + Port; break;
            case "lobby": Lobby.CreateLobby(); answer = "lobby " + Lobby.currentLobbyID; break;
            case "enter":
                var other = SteamMatchmaking.CreateLobby();
                if (rest.Length > 0) SteamMatchmaking.SetLobbyData(other, "cmods", rest);
                answer = Lobby.JoinLobby(other) ? "entered lobby " + other : "refused";
                break;
            case "stow": answer = "radio: " + Stow(Radio); break;
            case "crate": answer = "crate: " + Stow(Spawn<HeldItem>("Crate"), int.Parse(rest)); break;
            default: answer = "commands: wait S, on, off, next, station N, status, host, join, lobby, enter TOKEN, stow, crate N, quit"; break;
        }
        Engine.Frame();
        return answer;
    }

    string Stow(HeldItem item, int slot = 0)
    {
        if (!Bed.ServerStow(item, slot)) return "refused";
        var f = item.transform.rotation * Vector3.forward;
        return $"slot {Bed.SlotOf(item)}, position {item.transform.position}, heading {(Math.Atan2(f.x, f.z) * 180 / Math.PI + 360) % 360:0}";
    }

    public string Status()
    {
        var list = Radio.Stations;
        var text = "stations: " + string.Join(", ", list.Select((s, i) => i + " " + s.nameKey));
        var src = Radio.Source;
        if (!Radio.NetworkisOn || src.clip == null) return text + "\nplaying: nothing";
        int at = Mathf.Clamp(Radio.Networkstation, 0, list.Length - 1);
        return text + $"\nplaying: station {at} '{list[at].nameKey}', clip '{src.clip.name}', time {src.time:0.00}, volume {src.volume:0.00}, level {Level(src.clip, src.time):0.0} dB";
    }

    /// <summary>Loudness of the quarter second of the clip just behind the given time.</summary>
    public static double Level(AudioClip clip, float time)
    {
        var buf = new float[clip.frequency / 4 * clip.channels];
        clip.GetData(buf, Math.Max(0, (int)(time * clip.frequency) - clip.frequency / 4));
        return 10 * Math.Log10(buf.Average(x => (double)x * x) + 1e-12);
    }
}
