using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    // How they get from one place to another, pure.
    // Whether they have come to the door: Close to it, or close to the wall
    // and near the gap along it.
    public static class MoveRules
    {
        /// <summary>
        /// Distances in metres. There are two ways to count as arriving.
        /// </summary>
        public static bool AtDoor(float toNearPoint, float toWallPlane, float alongWall) =>
            toNearPoint <= 0.9f || (toWallPlane <= 0.7f && alongWall <= 0.6f);

        /// <summary>
        /// Cycles 0, 1, 2, also for negative tries.
        /// </summary>
        public static int WedgeTry(int tries) => ((tries % 3) + 3) % 3;

        // The last crumb on the trail that is further away than back, the
        // first one if none is, and -1 for no trail.
        public static int BackCrumb(IList<double> distancesFromHere, double back)
        {
            for (int i = distancesFromHere.Count - 1; i >= 0; i--)
                if (distancesFromHere[i] > back) return i;
            return distancesFromHere.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Zero counts as facing away.
        /// </summary>
        public static int AwayState(double dotForwardWalk) => dotForwardWalk > 0 ? 1 : -1;
    }
}
