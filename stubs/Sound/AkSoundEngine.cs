// Stand-in for the Wwise sound engine (not available here): nothing is heard; every post gets a fresh
// playing id, is recorded with the time it was posted, and can be stopped and asked for its position.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT
{
    AK_Success = 1,
    AK_Fail = 2
}

[Flags]
public enum AkCallbackType : uint
{
    AK_EndOfEvent = 0x1,
    AK_EnableGetSourcePlayPosition = 0x100000
}

public class AkCallbackInfo { }

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

// Marks a GameObject as a sound emitter; holds nothing else here.
public class AkGameObj : MonoBehaviour { }

public static class AkSoundEngine
{
    public const uint AK_INVALID_PLAYING_ID = 0;

    // Every event name posted, in order.
    public static readonly List<string> Posted = new List<string>();
    // Every playing id stopped, in order.
    public static readonly List<uint> Stopped = new List<uint>();
    public static event Action<string, GameObject> OnPosted;

    private sealed class Playing
    {
        public float startTime;
    }

    private static readonly Dictionary<uint, Playing> playing = new Dictionary<uint, Playing>();
    private static uint nextPlayingId = 1;

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) =>
        PostEvent(in_pszEventName, in_gameObjectID, 0u, null, null);

    // Posting needs a name and an emitter; otherwise the engine refuses and returns the invalid id.
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags,
                                 AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        if (string.IsNullOrEmpty(in_pszEventName) || !in_gameObjectID) return AK_INVALID_PLAYING_ID;
        uint id = nextPlayingId++;
        playing[id] = new Playing { startTime = Time.time };
        Posted.Add(in_pszEventName);
        OnPosted?.Invoke(in_pszEventName, in_gameObjectID);
        return id;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        Stopped.Add(in_playingID);
        playing.Remove(in_playingID);
    }

    // Milliseconds since the id was posted, while it has not been stopped.
    public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition, bool in_bExtrapolate = true)
    {
        out_puPosition = 0;
        if (!playing.TryGetValue(in_PlayingID, out Playing p)) return AKRESULT.AK_Fail;
        out_puPosition = Mathf.Max(0, Mathf.RoundToInt((Time.time - p.startTime) * 1000f));
        return AKRESULT.AK_Success;
    }
}
