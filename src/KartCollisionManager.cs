/*
 * Resolves kart bumps one kart at a time against a static list of registered karts.
 * CheckCollisions moves only the given kart out of the first overlap found on the plane across its
 * up direction, and gives it, and a simulated other kart, opposite impulses. The contact is left
 * on the kart's helper in collisionT, collisionNormal and collider.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Kart-to-kart bumps: each simulated kart, after its physics step, is checked as a circle of
/// kartRadius against the other karts; an overlap pushes the karts apart and shoves both.
/// </summary>
public static class KartCollisionManager
{
    public static bool collisionEnabled = true;
    public static float minImpactSpeed = 4f;
    public static float impactFactor = 0.5f;

    private static readonly List<MultiplayerCar> karts = new List<MultiplayerCar>();

    public static void Register(MultiplayerCar car)
    {
        if (!karts.Contains(car))
        {
            karts.Add(car);
        }
    }

    public static void Unregister(MultiplayerCar car)
    {
        karts.Remove(car);
    }

    public static void ToggleCollision()
    {
        collisionEnabled = !collisionEnabled;
        Debug.Log("kart collision " + (collisionEnabled ? "on" : "off"));
    }

    private static bool CanCollide(KartPhysicsHelper helper)
    {
        return helper != null && !helper.ignoreCollision && helper.kartPhysics.IsCollisionEnabled();
    }

    /// <summary>
    /// Karts simulated on other clients only push this kart; their own client pushes them.
    /// </summary>
    public static void CheckCollisions(MultiplayerCar car)
    {
        KartPhysicsHelper self = car.GetPhysicsHelper();
        if (!collisionEnabled || !CanCollide(self))
        {
            return;
        }
        // 1.1 marks no contact, since any overlap gives a value under 1.
        self.collisionT = 1.1f;
        self.collider = null;
        Vector3 up = self.kartPhysics.transformUp;
        for (int i = 0; i < karts.Count; i++)
        {
            MultiplayerCar other = karts[i];
            if (other == null || other == car || other.Player == null)
            {
                continue;
            }
            KartPhysicsHelper otherHelper = other.GetPhysicsHelper();
            if (!CanCollide(otherHelper))
            {
                continue;
            }
            Vector3 position = self.kartPhysics.GetPositionTo();
            Vector3 delta = position - otherHelper.kartTransform.position;
            // Removes the part of the offset along up, so karts at different heights on a slope
            // meet by their gap across that axis.
            delta -= up * Vector3.Dot(delta, up);
            float distance = delta.magnitude;
            float minDistance = self.kartRadius + otherHelper.kartRadius;
            // A near-zero gap is skipped because it gives no direction to divide out.
            if (distance >= minDistance || distance < 0.0001f)
            {
                continue;
            }
            Vector3 normal = delta / distance;
            // Positive when the karts approach along the normal; a separating pair gets only the
            // base push.
            float closing = -Vector3.Dot(self.kartPhysics.GetVelocity() - otherHelper.kartPhysics.GetVelocity(), normal);
            // With a closing speed of 10, factor 0.5 and minimum 4, the push is 9 along the
            // normal.
            Vector3 impact = normal * (Mathf.Max(closing, 0f) * impactFactor + minImpactSpeed);
            // With radii 0.5 and 0.5 at a gap of 0.6, this kart moves 0.4 out and collisionT
            // becomes 0.6.
            self.kartPhysics.SetPositionTo(position + normal * (minDistance - distance));
            self.kartPhysics.ApplyCollisionImpact(impact);
            self.collisionNormal = normal;
            self.collisionT = distance / minDistance;
            self.collider = otherHelper;
            if (other.IsSimulated())
            {
                otherHelper.kartPhysics.ApplyCollisionImpact(-impact);
            }
            // Only the first overlapping kart in list order is handled per call.
            return;
        }
    }
}
