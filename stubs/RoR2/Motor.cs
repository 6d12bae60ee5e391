// Stand-in for the game's RoR2 and EntityStates: Motor. Plain own code written from the plug-in's calls.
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

namespace RoR2
{
    public class CharacterMotor : BaseCharacterController
    {
        public float airControl;
        public bool hasEffectiveAuthority { get; set; }
        public bool isGrounded { get; set; }
        public int jumpCount;
        public float mass;
        public Vector3 moveDirection;
        public Vector3 velocity;
        public float walkSpeed { get; set; }
    }
    public struct LayerIndex
    {
        public static readonly LayerIndex debris;
        public static readonly LayerIndex enemyBody;
        public static readonly LayerIndex entityPrecise;
        public int intVal;
        public LayerMask mask { get; set; }
        public static readonly LayerIndex playerBody;
        public static readonly LayerIndex world;
    }
}
