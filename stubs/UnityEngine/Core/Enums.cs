// Stand-in for Unity's object-model enums (Space, PrimitiveType, HideFlags, FindObjectsSortMode, FindObjectsInactive),
// written from the game's callers.
using System;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    // No effect here: nothing is saved and there is no editor.
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }
}
