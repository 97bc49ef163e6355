// Stand-in for Photon (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun, Photon.Voice): the event
// calls and the voice recorder's level meter. The server is not rebuilt: a raised event is kept for the
// host to read, and the host hands in another player's event through NetworkingClient.Receive.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.Voice.AudioUtil;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // Host side: an event from another player arrives.
        public void Receive(EventData photonEvent) { EventReceived?.Invoke(photonEvent); }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer = new Player { ActorNumber = 1 };
        public static bool InRoom;

        // Host side: every event raised, in order.
        public static readonly List<(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)> raised = new List<(byte, object, RaiseEventOptions, SendOptions)>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            raised.Add((eventCode, eventContent, raiseEventOptions, sendOptions));
            Console.WriteLine($"[Photon] event {eventCode} raised to {raiseEventOptions.Receivers}{(sendOptions.Reliability ? ", reliable" : "")}");
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr;
    }
}

namespace Photon.Voice.AudioUtil
{
    public interface ILevelMeter
    {
        float CurrentAvgAmp { get; }
        float CurrentPeakAmp { get; }
    }

    // A level meter whose amplitudes the host sets.
    public class FixedLevelMeter : ILevelMeter
    {
        public float CurrentAvgAmp { get; set; }
        public float CurrentPeakAmp { get; set; }
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public ILevelMeter LevelMeter { get; set; }
    }
}
