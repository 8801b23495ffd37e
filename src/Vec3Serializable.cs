/*
 * Holds a vector as three plain float fields, with implicit conversions both ways, so code can
 * pass a Vector3 where this struct is stored and get one back without explicit copying.
 */
using System;
using UnityEngine;

/// <summary>
/// A Vector3 that BinaryFormatter can store, used by the collision tree data.
/// </summary>
[Serializable]
public struct Vec3Serializable
{
    public float x;
    public float y;
    public float z;

    public Vec3Serializable(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static implicit operator Vector3(Vec3Serializable v)
    {
        return new Vector3(v.x, v.y, v.z);
    }

    public static implicit operator Vec3Serializable(Vector3 v)
    {
        return new Vec3Serializable(v.x, v.y, v.z);
    }

    /// <summary>
    /// Scales each component by s and stays a Vec3Serializable; for example, (1, 2, 3) * 2 gives
    /// (2, 4, 6).
    /// </summary>
    public static Vec3Serializable operator *(Vec3Serializable v, float s)
    {
        return new Vec3Serializable(v.x * s, v.y * s, v.z * s);
    }
}
