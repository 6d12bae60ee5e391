// Stand-in for KinematicCharacterController: KinematicCharacterController. Plain own code written from the plug-in's calls.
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

namespace KinematicCharacterController
{
    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor { get; private set; }
    }
    public struct CharacterGroundingReport
    {
        public Collider GroundCollider;
    }
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public LayerMask CollidableLayers;
        public void ForceUnground(float time = 0.1f) => throw new System.NotImplementedException();
        public CharacterGroundingReport GroundingStatus;
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => throw new System.NotImplementedException();
        public Vector3 TransientPosition { get; private set; }
    }
}
