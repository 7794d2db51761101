/*
 * Returns per-actor sound sequence lists from a JSON resource that is parsed once and cached. When
 * road is true the props list is searched, otherwise models, and an unknown id yields null.
 */
using System;
using UnityEngine;

// Original object sound callbacks from OBJ1-OBJ52.
public static class RashActorSounds
{
    [Serializable] private sealed class Library { public Entry[] models, props; }
    [Serializable] public sealed class Entry { public int id, callback; public int[] sequences; }

    static Library data;
    static Library Data => data ?? (data = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Audio/actor_sounds").text));
    public static int[] For(int id, bool road) { return Array.Find(road ? Data.props : Data.models, e => e.id == id)?.sequences; }
}
