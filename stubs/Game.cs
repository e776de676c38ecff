// Stand-in for the game's own classes (not the real game): its clock, radio, held items, golf cart
// with its cargo bed, and Steam lobby, with the private fields and methods that the plugin's
// patches name. The game's four stations are silent placeholder clips.
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using Steamworks;
using UnityEngine;

/// <summary>
/// Radio's Update stops the source when the radio is off and, while it is on, cuts to the station
/// clamped to 0–3 whenever nothing plays or the station changes, seeking to the game clock modulo
/// the clip length: a clock of 200 s on a 180 s clip starts at 20 s. CmdSetStation drops indices of
/// 4 or more and clamps negatives to 0, and OnUseStart steps from 3 back to 0. CartCargoBed treats
/// its children as slots and keeps each stowed item's netId, with 0 for an empty slot. It seats an
/// item only into an empty slot in range. SteamLobby refuses a join unless Steam reports the ID as
/// a lobby.
/// </summary>
public static class GameTime
{
    /// <summary>The game clock in seconds; a joined player runs on the host's.</summary>
    public static double Now => NetworkTime.time;
}

public class RadioStation
{
    public string nameKey;
    public AudioClip clip;
    public float volume;
}

public class HeldItem : NetworkBehaviour { }

public class Radio : HeldItem
{
    RadioStation[] stations;
    AudioSource source;
    bool playing, _playPending, _retuning;
    int playingStation = -1, station, litButton;
    bool isOn;

    public RadioStation[] Stations => stations;
    public AudioSource Source => source;
    public int Networkstation { get => station; set => station = value; }
    public bool NetworkisOn { get => isOn; set => isOn = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        stations = new[] { "Radio_Country", "Radio_Jazz", "Radio_Rock", "Radio_Talk" }.Select(key => new RadioStation
        {
            nameKey = key, volume = 0.7f, clip = AudioClip.Create(key, 8000 * 180, 1, 8000, false),
        }).ToArray();
        source = gameObject.AddComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AnimateButtons(int index) => litButton = index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    double StationPlayhead(int index)
    {
        var clip = stations[index].clip;
        return clip == null ? 0 : GameTime.Now % clip.length;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!isOn && playing) { playing = false; source.Stop(); }
        if (isOn && (!playing || playingStation != Mathf.Clamp(station, 0, stations.Length - 1))) CutToStation(false);
        if (playing) source.volume = stations[playingStation].volume;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CutToStation(bool withStatic)
    {
        playingStation = Mathf.Clamp(station, 0, stations.Length - 1);
        double at = StationPlayhead(playingStation);
        source.clip = stations[playingStation].clip;
        source.time = (float)at;
        source.Play();
        playing = true;
        AnimateButtons(playingStation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUseStart() => CmdSetStation((station + 1) % 4);

    public void CmdSetStation(int index) => UserCode_CmdSetStation__Int32(index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UserCode_CmdSetStation__Int32(int index)
    {
        if (index >= 4) return;
        ApplyState(index, isOn);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyState(int index, bool on)
    {
        station = Mathf.Clamp(index, 0, 3);
        isOn = on;
    }
}

public class GolfCart : MonoBehaviour { }

/// <summary>Its slots are its child transforms, taken when it wakes.</summary>
public class CartCargoBed : NetworkBehaviour
{
    public enum CargoKind { Box, Bucket }
    public CargoKind Accepts;
    Transform[] slots;
    SyncList<uint> _slotItems = new SyncList<uint>();

    void Awake()
    {
        slots = transform.children.ToArray();
        _slotItems.AddRange(new uint[slots.Length]);
    }

    public int SlotOf(HeldItem item) => _slotItems.IndexOf(item.netId);

    /// <summary>Crates are boxes; the game has no other box cargo here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsKind(HeldItem item) => Accepts == CargoKind.Box && item != null && !(item is Radio);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerStow(HeldItem bucket, int slot)
    {
        if (!IsKind(bucket) || slot < 0 || slot >= slots.Length || _slotItems[slot] != 0) return false;
        _slotItems[slot] = bucket.netId;
        SeatPose(slot, bucket, out var position, out var rotation);
        bucket.transform.position = position;
        bucket.transform.rotation = rotation;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SeatPose(int slot, HeldItem item, out Vector3 position, out Quaternion rotation)
    {
        position = slots[slot].position;
        rotation = slots[slot].rotation;
    }
}

public class SteamLobby : MonoBehaviour
{
    public CSteamID currentLobbyID;

    public void CreateLobby()
    {
        currentLobbyID = SteamMatchmaking.CreateLobby();
        OnLobbyCreated();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnLobbyCreated() => Debug.Log("Lobby " + currentLobbyID + " created");

    /// <summary>Where mods refresh the lobby data they publish.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshModdedLobbyData() { }

    public bool JoinLobby(CSteamID lobby)
    {
        if (!HostIsInLobby(lobby)) { FailConnect("Error_JoinFailed"); return false; }
        currentLobbyID = lobby;
        Debug.Log("Joined lobby " + lobby);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HostIsInLobby(CSteamID lobby) => SteamMatchmaking.IsLobby(lobby);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FailConnect(string messageKey) => Debug.LogWarning("Couldn't join: " + (messageKey == "Error_JoinFailed" ? "the lobby can't be joined." : messageKey));
}
