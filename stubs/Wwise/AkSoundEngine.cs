// Stand-in for Wwise (AkSoundEngine): AkSoundEngine. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT
{
    AK_Success = 1,
    AK_Fail = 2,
}
public class AkCallbackManager { public delegate void EventCallback(object in_cookie, int in_type, object in_info); }
/// <summary>Marks a game object as a sound emitter.</summary>
public class AkGameObj : MonoBehaviour
{
}
/// <summary>
/// Posting an event starts a playing id that plays until it is stopped or its game object is
/// destroyed; nothing is heard, the posts are reported through Posted.
/// </summary>
public class AkSoundEngine
{
    private sealed class Playing
    {
        public GameObject gameObject;
        public bool onObject;
        public float started;
    }
    private static readonly Dictionary<uint, Playing> playing = new Dictionary<uint, Playing>();
    private static uint lastId;

    /// <summary>Stand-in only: raised on every post with the event name and its game object.</summary>
    public static event Action<string, GameObject> Posted;

    /// <summary>AK_Success with the milliseconds since the post while the id plays; AK_Fail otherwise.</summary>
    public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition, bool in_bExtrapolate)
    {
        out_puPosition = 0;
        if (!playing.TryGetValue(in_PlayingID, out var p)) return AKRESULT.AK_Fail;
        if (p.onObject && !p.gameObject)
        {
            playing.Remove(in_PlayingID);
            return AKRESULT.AK_Fail;
        }
        out_puPosition = (int)((Time.realtimeSinceStartup - p.started) * 1000f);
        return AKRESULT.AK_Success;
    }

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        uint id = ++lastId;
        playing[id] = new Playing { gameObject = in_gameObjectID, onObject = (object)in_gameObjectID != null, started = Time.realtimeSinceStartup };
        Posted?.Invoke(in_pszEventName, in_gameObjectID);
        return id;
    }

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        return PostEvent(in_pszEventName, in_gameObjectID);
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        playing.Remove(in_playingID);
    }
}
