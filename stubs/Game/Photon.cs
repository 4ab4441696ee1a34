// Stand-in for Photon PUN (ExitGames.Client.Photon, Photon.Pun, Photon.Realtime): one room server shared by
// every game in the process, with a first-in first-out queue per game that each game dispatches at the start of
// its frame. The room's state holds core library types only (object[], string, int, List, Dictionary, Queue),
// handed over through AppDomain data, because each game has its own copy of these classes.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object?>
    {
        public Hashtable() { }
        internal Hashtable(IDictionary<object, object?> values) : base(values) { }
    }

    public readonly struct SendOptions
    {
        public static readonly SendOptions SendReliable = new();
    }

    public sealed class EventData
    {
        public byte Code { get; init; }
        public object? CustomData { get; init; }
        public int Sender { get; init; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public sealed class Player(int actorNumber, string nickName)
    {
        public int ActorNumber { get; } = actorNumber;
        public string NickName { get; } = nickName;
        /// <summary>
        /// Fixed to false here. In PUN a player who dropped out of a room that keeps inactive
        /// players reports true.
        /// </summary>
        public bool IsInactive => false;
    }

    public sealed class Room
    {
        public Hashtable CustomProperties { get; } = new(Photon.Pun.PhotonNetwork.Props);

        /// <summary>A null value removes the key. The change reaches every game, this one too, at its next dispatch.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Photon.Pun.PhotonNetwork.Apply(Photon.Pun.PhotonNetwork.Props, propertiesToSet);
            Photon.Pun.PhotonNetwork.Send(ReceiverGroup.All, "props", new Dictionary<object, object?>(propertiesToSet));
            return true;
        }

        public Player? GetPlayer(int id) => Photon.Pun.PhotonNetwork.PlayerList.FirstOrDefault(player => player.ActorNumber == id);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, MasterClient }

    public static class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = [];
        private static object[] server = [];
        private static Queue<object[]> inbox = new();
        private static int masterActor;

        public static string NickName { get; set; } = "";
        public static Room? CurrentRoom { get; private set; }
        public static Player? LocalPlayer { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && LocalPlayer!.ActorNumber == masterActor;
        public static Player? MasterClient => CurrentRoom?.GetPlayer(masterActor);
        /// <summary>Players present, in join order: { actor, name, queue }.</summary>
        private static List<object[]> Players => (List<object[]>)server[0];
        internal static Dictionary<object, object?> Props => (Dictionary<object, object?>)server[1];
        public static Player[] PlayerList => InRoom ? Players.Select(player => new Player((int)player[0], (string)player[1])).ToArray() : [];

        public static bool JoinRoom(string roomName)
        {
            string key = "Photon.Room." + roomName;
            if (AppDomain.CurrentDomain.GetData(key) is not object[] state)
                AppDomain.CurrentDomain.SetData(key, state = [new List<object[]>(), new Dictionary<object, object?>(), 0]);
            server = state;
            int actor = (int)server[2] + 1;
            server[2] = actor;
            inbox = new Queue<object[]>();
            Players.Add([actor, NickName, inbox]);
            masterActor = (int)Players[0][0];
            LocalPlayer = new Player(actor, NickName);
            CurrentRoom = new Room();
            inbox.Enqueue(["joined"]);
            return true;
        }

        /// <summary>The next player present becomes master when the master leaves; the leaver gets OnLeftRoom at once.</summary>
        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            Players.RemoveAll(player => (int)player[0] == LocalPlayer!.ActorNumber);
            if (IsMasterClient && Players.Count > 0) Send(ReceiverGroup.All, "master", Players[0][0]);
            CurrentRoom = null;
            LocalPlayer = null;
            // In PUN, OnLeftRoom comes only after leaving has finished, in a later frame, not
            // during this call.
            foreach (MonoBehaviourPunCallbacks target in callbackTargets.OfType<MonoBehaviourPunCallbacks>().ToArray()) target.OnLeftRoom();
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Send(raiseEventOptions.Receivers, "event", eventCode, eventContent, LocalPlayer!.ActorNumber);
            return true;
        }

        public static void AddCallbackTarget(object target) => callbackTargets.Add(target);
        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        internal static void Send(ReceiverGroup receivers, params object[] message)
        {
            foreach (object[] player in Players)
                if (receivers == ReceiverGroup.All || receivers == ReceiverGroup.Others && (int)player[0] != LocalPlayer!.ActorNumber
                    || receivers == ReceiverGroup.MasterClient && player == Players[0])
                    ((Queue<object[]>)player[2]).Enqueue(message);
        }

        internal static void Apply(IDictionary<object, object?> properties, IDictionary<object, object?> changes)
        {
            foreach ((object key, object? value) in changes)
                if (value == null) properties.Remove(key);
                else properties[key] = value;
        }

        /// <summary>Hands what arrived, in the order it was sent, to this game's callbacks.</summary>
        internal static void Dispatch()
        {
            while (InRoom && inbox.TryDequeue(out object[]? message))
            {
                object[] targets = callbackTargets.ToArray();
                try
                {
                    switch (message)
                    {
                        case ["joined"]:
                            foreach (MonoBehaviourPunCallbacks target in targets.OfType<MonoBehaviourPunCallbacks>()) target.OnJoinedRoom();
                            break;
                        case ["master", int actor]:
                            masterActor = actor;
                            foreach (MonoBehaviourPunCallbacks target in targets.OfType<MonoBehaviourPunCallbacks>()) target.OnMasterClientSwitched(CurrentRoom!.GetPlayer(actor)!);
                            break;
                        case ["props", Dictionary<object, object?> changed]:
                            Apply(CurrentRoom!.CustomProperties, changed);
                            foreach (MonoBehaviourPunCallbacks target in targets.OfType<MonoBehaviourPunCallbacks>()) target.OnRoomPropertiesUpdate(new Hashtable(changed));
                            break;
                        case ["event", byte code, object content, int sender]:
                            foreach (IOnEventCallback target in targets.OfType<IOnEventCallback>()) target.OnEvent(new EventData { Code = code, CustomData = content, Sender = sender });
                            break;
                        case ["rpc", int viewId, string method, object[] parameters]:
                            PhotonView.Find(viewId)?.Execute(method, parameters);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogError(exception);
                }
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly List<PhotonView> views = [];
        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; }

        private void Awake() => views.Add(this);
        private void OnDestroy() => views.Remove(this);

        public static PhotonView? Find(int viewID) => views.Find(view => view.ViewID == viewID);

        /// <summary>Without a room the call runs here at once.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // PUN does not send an RPC outside a room, offline mode aside, and logs an error. With
            // RpcTarget.All, PUN runs the call on the sender at once, whereas this stub queues it
            // for this game's next dispatch like any other receiver.
            if (!PhotonNetwork.InRoom) Execute(methodName, parameters);
            else PhotonNetwork.Send(target == RpcTarget.All ? ReceiverGroup.All : ReceiverGroup.MasterClient, "rpc", ViewID, methodName, parameters);
        }

        internal void Execute(string methodName, object[] parameters)
        {
            // Any method with this name on the object's behaviours is called here. PUN only calls
            // methods marked with the PunRPC attribute.
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray()) PlayerLoop.Call(behaviour, methodName, parameters);
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
    }
}
