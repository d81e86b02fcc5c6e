// Stand-in for third-party Unity components that cannot be had (SlicedFilledImage, Timer),
// written from how this project's code calls them.
using System;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// Stand-in for a sliced image that fills; here it only holds the fill amount.
/// </summary>
public class SlicedFilledImage : MonoBehaviour
{
    public float fillAmount { get; set; } = 1f;
}

/// <summary>
/// Stand-in for a timer that runs with the frames: onUpdate gets the elapsed seconds each frame,
/// onComplete runs when duration is reached, and a looped timer starts over. It stops when its
/// owner is destroyed.
/// </summary>
public class Timer
{
    private static readonly List<Timer> timers = new List<Timer>();
    private static TimerRunner runner;

    private readonly Action onComplete;
    private readonly Action<float> onUpdate;
    private readonly bool useRealTime;
    private readonly bool hasOwner;
    private readonly MonoBehaviour autoDestroyOwner;
    private float elapsed;

    public float duration { get; private set; }
    public bool isLooped { get; set; }
    public bool isCompleted { get; private set; }
    public bool isDone => isCompleted || (hasOwner && autoDestroyOwner == null);

    private Timer(float duration, Action onComplete, Action<float> onUpdate, bool isLooped, bool useRealTime, MonoBehaviour autoDestroyOwner)
    {
        this.duration = duration;
        this.onComplete = onComplete;
        this.onUpdate = onUpdate;
        this.isLooped = isLooped;
        this.useRealTime = useRealTime;
        this.autoDestroyOwner = autoDestroyOwner;
        hasOwner = autoDestroyOwner != null;
    }

    public static Timer Register(float duration, Action onComplete, Action<float> onUpdate = null,
        bool isLooped = false, bool useRealTime = false, MonoBehaviour autoDestroyOwner = null)
    {
        if (runner == null)
        {
            var go = new GameObject("TimerRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<TimerRunner>();
        }

        var timer = new Timer(duration, onComplete, onUpdate, isLooped, useRealTime, autoDestroyOwner);
        timers.Add(timer);
        return timer;
    }

    private void Tick()
    {
        if (isDone)
        {
            return;
        }

        elapsed += useRealTime ? Time.unscaledDeltaTime : Time.deltaTime;

        onUpdate?.Invoke(Math.Min(elapsed, duration));
        if (elapsed < duration)
        {
            return;
        }

        onComplete?.Invoke();
        if (isLooped)
        {
            elapsed = duration > 0 ? elapsed % duration : 0;
        }
        else
        {
            isCompleted = true;
        }
    }

    private static void TickAll()
    {
        // Timers registered during a tick start on the next frame.
        var count = timers.Count;
        for (var i = 0; i < count; i++)
        {
            timers[i].Tick();
        }
        timers.RemoveAll(t => t.isDone);
    }

    private class TimerRunner : MonoBehaviour
    {
        private void Update()
        {
            TickAll();
        }
    }
}
