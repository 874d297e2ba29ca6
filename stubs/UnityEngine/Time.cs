// Stand-in for Unity (Time, Random): the frame clock that Runner.Frame advances, and a seeded random source.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        // The frames carry the time here, so real time is the frames' unscaled time (a frame of 0.1 s is 10 FPS).
        public static float realtimeSinceStartup => unscaledTime;

        internal static void u_Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // Scaled and unscaled time always match here, because this stub has no timeScale; in
            // Unity, deltaTime and time are scaled by Time.timeScale.
            deltaTime = dt;
            time += dt;
            frameCount++;
        }
    }

    public static class Random
    {
        private static System.Random s_rng = new System.Random();

        public static void InitState(int seed)
        {
            s_rng = new System.Random(seed);
        }

        /// <summary>
        /// This never reaches 1 here, because NextDouble excludes 1.0; Unity's Random.value can
        /// return 1.
        /// </summary>
        public static float value => (float)s_rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)(s_rng.NextDouble() * (maxInclusive - minInclusive));
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return minInclusive >= maxExclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = s_rng.NextDouble() * Math.PI * 2.0;
                double r = Math.Sqrt(s_rng.NextDouble());
                return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r));
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = s_rng.NextDouble() * 2.0 - 1.0;
                double a = s_rng.NextDouble() * Math.PI * 2.0;
                double r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r), (float)z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(s_rng.NextDouble(), 1.0 / 3.0);
    }
}
