using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    // A village as the client's list sees it.
    public class VillageInfo
    {
        public string Id;
        public string Name;
        public Vector3 Pos;
        public int Color1;
        public int Color2;
        /// <summary>
        /// ZDOID.None until a ZDO id is given.
        /// </summary>
        public ZDOID Zid = ZDOID.None;
        public int Level = 1; // 1 until it has been seen
    }
}
