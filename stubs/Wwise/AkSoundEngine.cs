// Stand-in for Wwise (AkSoundEngine): AkSoundEngine. Plain own code written from the plug-in's calls.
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

public enum AKRESULT
{
    AK_Success = 1,
}
public class AkCallbackManager { public delegate void EventCallback(object in_cookie, int in_type, object in_info); }
public class AkGameObj : MonoBehaviour
{
}
public class AkSoundEngine
{
    public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition, bool in_bExtrapolate) => throw new System.NotImplementedException();
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => throw new System.NotImplementedException();
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie) => throw new System.NotImplementedException();
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration) => throw new System.NotImplementedException();
}
