// Stand-in for Photon PUN (classic) and its support class: it plays the game server, with rooms that
// live in this process. Only the members the game's scripts call.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Photon
{
  public class PunBehaviour : MonoBehaviour
  {
    public virtual void OnJoinedRoom() { }
    public virtual void OnLeftRoom() { }
    public virtual void OnPhotonRandomJoinFailed(object[] codeAndMsg) { }
  }
}

public enum MatchmakingMode { SerialMatching }

public class PhotonPlayer
{
  public string NickName;
}

public class Room
{
  public string Name { get; }
  public Room(string name) { Name = name; }
}

public static class PhotonNetwork
{
  public static PhotonPlayer player = new PhotonPlayer();
  public static Room room;
  public static bool offlineMode;

  // A room created without a name gets a unique one.
  public static bool CreateRoom(string roomName, string[] expectedUsers)
  {
    return JoinRoom(roomName ?? Guid.NewGuid().ToString("N"), expectedUsers);
  }

  // The named room may live in another player's process, so joining enters it.
  public static bool JoinRoom(string roomName, string[] expectedUsers)
  {
    room = new Room(roomName);
    Report(behaviour => behaviour.OnJoinedRoom());
    return true;
  }

  // No room here is ever open to a random join, so it fails as PUN does when none is open.
  public static bool JoinRandomRoom(MatchmakingMode matchingType, string[] expectedUsers)
  {
    Report(behaviour => behaviour.OnPhotonRandomJoinFailed(new object[] { 32760, "No match found" }));
    return true;
  }

  public static bool LeaveRoom()
  {
    room = null;
    Report(behaviour => behaviour.OnLeftRoom());
    return true;
  }

  static void Report(Action<Photon.PunBehaviour> callback)
  {
    foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<Photon.PunBehaviour>())
      callback(behaviour);
  }
}

namespace ExitGames.Client.Photon
{
  public enum DebugLevel { ERROR }

  public static class SupportClass
  {
    static readonly HashSet<byte> running = new HashSet<byte>();
    static byte lastId;

    // Calls the function on a background thread every interval until it returns false or the
    // calls are stopped; the id is never 0.
    public static byte StartBackgroundCalls(Func<bool> myThread, int millisecondsInterval, string taskName)
    {
      byte id;
      lock (running)
      {
        do { id = ++lastId; } while (id == 0 || running.Contains(id));
        running.Add(id);
      }
      new Thread(() =>
      {
        while (IsRunning(id) && myThread())
          Thread.Sleep(millisecondsInterval);
        StopBackgroundCalls(id);
      }) { IsBackground = true, Name = taskName }.Start();
      return id;
    }

    public static void StopBackgroundCalls(byte id)
    {
      lock (running) running.Remove(id);
    }

    static bool IsRunning(byte id)
    {
      lock (running) return running.Contains(id);
    }
  }
}
