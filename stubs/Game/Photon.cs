// Stand-in for the game's networking (Photon): offline by default, with one room a host can join as master or not.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

public static class PhotonNetwork
{
    private static bool s_master = true;
    private static float s_joinedAt;

    public static Room room { get; private set; }
    public static bool inRoom { get { return room != null; } }
    public static bool isMasterClient { get { return !inRoom || s_master; } }
    public static bool isNonMasterClientInRoom { get { return inRoom && !s_master; } }
    // The room's clock: seconds since the room was joined.
    public static double time { get { return inRoom ? (double)(Time.time - s_joinedAt) : 0d; } }

    // Host side: joins (or, when already in it, changes role in) the room.
    public static void JoinRoom(bool asMaster)
    {
        if (room == null) { room = new Room(); s_joinedAt = Time.time; }
        s_master = asMaster;
    }

    public static void LeaveRoom() { room = null; s_master = true; }
}

public class Room
{
    public Hashtable CustomProperties { get; } = new Hashtable();

    // Merges the given properties; a null value deletes its key.
    public void SetCustomProperties(Hashtable _props)
    {
        foreach (KeyValuePair<object, object> kv in _props)
        {
            if (kv.Value == null) CustomProperties.Remove(kv.Key);
            else CustomProperties[kv.Key] = kv.Value;
        }
    }
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        // A missing key reads as null.
        public new object this[object key]
        {
            get { object v; return TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }
    }
}
