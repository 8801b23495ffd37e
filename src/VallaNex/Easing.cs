/*
 * Maps a linear progress t in 0..1 to an eased progress that starts at 0 and ends at 1, or about 1
 * for SineIn. Ease selects the curve by type, and any value not listed falls back to linear.
 */
using System;

namespace VallaNex
{
    public class Easing
    {
        public enum EasingType
        {
            LINEAR,
            EASE_IN,
            EASE_OUT,
            EASE_IN_OUT,
            SINE_IN,
            SINE_OUT,
            SINE_IN_OUT
        }

        public static float Ease(EasingType type, float t)
        {
            switch (type)
            {
                case EasingType.EASE_IN:
                    return EaseIn(t);
                case EasingType.EASE_OUT:
                    return EaseOut(t);
                case EasingType.EASE_IN_OUT:
                    return EaseInOut(t);
                case EasingType.SINE_IN:
                    return SineIn(t);
                case EasingType.SINE_OUT:
                    return SineOut(t);
                case EasingType.SINE_IN_OUT:
                    return SineInOut(t);
                default:
                    return Linear(t);
            }
        }

        public static float Linear(float t)
        {
            return t;
        }

        public static float EaseIn(float t)
        {
            return t * t;
        }

        public static float EaseOut(float t)
        {
            // A quadratic that slows towards the end: t = 0.5 gives 0.75.
            return t * (2f - t);
        }

        public static float EaseInOut(float t)
        {
            // Two quadratics that meet at (0.5, 0.5): t = 0.25 gives 0.125 and t = 0.75 gives
            // 0.875.
            return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
        }

        public static float SineIn(float t)
        {
            // A quarter cosine that starts slowly: t = 0.5 gives about 0.293.
            return 1f - MathF.Cos(t * MathF.PI * 0.5f);
        }

        public static float SineOut(float t)
        {
            // A quarter sine that ends slowly: t = 0.5 gives about 0.707.
            return MathF.Sin(t * MathF.PI * 0.5f);
        }

        public static float SineInOut(float t)
        {
            // A half cosine, slow at both ends, which passes 0.5 at t = 0.5.
            return 0.5f * (1f - MathF.Cos(t * MathF.PI));
        }
    }
}
