using UnityEngine;

/// <summary>
/// A helper class for providing mathematical formulas
/// </summary>
public class MathHelper : MonoBehaviour
{

    void Start()
    {

    }

    void Update()
    {

    }

    // Provides a solution to a second degree polynomial
    public static bool QuadraticFormula(float a, float b, float c, ref float r1, ref float r2)
    {
        // Discriminant. a must not be zero, because d becomes infinite. For example, a = 1, b =
        // -3, c = 2 gives discriminant = 1 and roots 2 and 1.
        float discriminant = b * b - 4 * a * c;

        if (discriminant >= 0)
        {
            float sqrt = Mathf.Sqrt(discriminant);
            float d = 1 / (2 * a);
            r1 = (-b + sqrt) * d;
            // With a > 0, r1 ≥ r2, which is why the caller reorders them. On false, r1 and r2 are
            // left unchanged.
            r2 = (-b - sqrt) * d;
            return true;
        }

        return false;
    }

    // Check if two spheres are going to collide in motion.
    // ra/rb - Radius of spheres
    // A0/B0 - Initial values of Vector3 centers A/B
    // A1/B1 - Final values of Vector3 centers A/B
    // u0/u1 - A value indicating a position between 0 to 1.
    public static bool SphereSphereSweep(float ra, Vector3 A0, Vector3 A1, float rb, Vector3 B0, Vector3 B1, ref float u0, ref float u1)
    {
        // Adapted from "Real-Time Collision Detection",
        // section 4.4.10 - Sphere Swept Inside Sphere

        Vector3 va = A1 - A0; // Velocity of a
        Vector3 vb = B1 - B0; // Velocity of b
        Vector3 AB = B0 - A0; // Vector from a to b
        Vector3 vab = vb - va; // Relative velocity

        float rab = ra + rb; // Radius sum

        // Together these solve |AB + vab·t|² = rab², the times when the centers are exactly one
        // radius sum apart.
        float t_a = Vector3.Dot(vab, vab);
        float t_b = 2 * Vector3.Dot(vab, AB);
        float t_c = Vector3.Dot(AB, AB) - rab * rab;

        // Spheres are already overlapping
        if (Vector3.Dot(AB, AB) <= rab * rab)
        {
            // An overlap at the start reports contact at time 0.
            u0 = 0;
            u1 = 0;
            return true;
        }

        // Spheres are not moving relative to each other
        if (t_a <= 0f)
        {
            return false;
        }

        // 4.4.10 - First solve:
        // c + bt + a*t*t = 0
        // Two real roots make the spheres collide when the first lies within the motion (0..1)
        if (QuadraticFormula(t_a, t_b, t_c, ref u0, ref u1))
        {
            // Order the roots so that u0 is less than u1, and pass the information to the values
            if (u0 > u1)
            {
                float tmp = u0;
                u0 = u1;
                u1 = tmp;
            }

            return u0 >= 0f && u0 <= 1f;
        }

        return false;
    }
}
