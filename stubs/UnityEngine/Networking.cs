// Stand-in for Unity (UnityEngine): Networking. Plain own code written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using RoR2.UI;
using EntityStates;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using KinematicCharacterController;
using Rewired;
using TMPro;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine.Networking
{
    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; set; }
    }
    public struct NetworkInstanceId
    {
        public uint Value { get; set; }
    }
    public class NetworkReader
    {
        public bool ReadBoolean() => throw new System.NotImplementedException();
        public byte ReadByte() => throw new System.NotImplementedException();
        public int ReadInt32() => throw new System.NotImplementedException();
        public float ReadSingle() => throw new System.NotImplementedException();
        public Vector3 ReadVector3() => throw new System.NotImplementedException();
    }
    public class NetworkServer
    {
        public static bool active { get; set; }
    }
    public class NetworkWriter
    {
        public void Write(Vector3 value) => throw new System.NotImplementedException();
        public void Write(byte value) => throw new System.NotImplementedException();
        public void Write(bool value) => throw new System.NotImplementedException();
        public void Write(float value) => throw new System.NotImplementedException();
        public void Write(int value) => throw new System.NotImplementedException();
    }
}
