/*
 * Runs callbacks on Unity's main thread. The first Add call creates a GameObject that persists
 * across scene loads. Each frame it calls every repeating callback, then empties the one-shot
 * queue, which any thread may fill.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

public class UpdateSyncer : MonoBehaviour {
    private static List<Action> updateCallbacks = null;
    private static ConcurrentQueue<Action> singleUpdateCallbacks;

    public static void AddUpdate(Action updateCallback) {
        CreateInstance();
        updateCallbacks.Add(updateCallback);
    }

    public static void AddSingleUpdate(Action updateCallback) {
        CreateInstance();
        singleUpdateCallbacks.Enqueue(updateCallback);
    }

    public static void RemoveUpdate(Action updateCallback) {
        updateCallbacks.Remove(updateCallback);
    }

    private static void CreateInstance() {
        if (updateCallbacks == null) {
            updateCallbacks = new List<Action>();
            singleUpdateCallbacks = new ConcurrentQueue<Action>();
            GameObject obj = new GameObject("UpdateSyncer");
            DontDestroyOnLoad(obj);
            obj.AddComponent<UpdateSyncer>();
        }
    }

    private void Update() {
        foreach (Action action in updateCallbacks) {
            action();
        }
        // Actions queued during this drain also run in the same frame.
        while (singleUpdateCallbacks.Count > 0) {
            singleUpdateCallbacks.TryDequeue(out Action action);
            action();
        }
    }
}
