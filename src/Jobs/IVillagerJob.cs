using UnityEngine;

namespace MELVINEX.Village.Jobs
{
    /// <summary>A villager's work, held by its body: thought about on the body's tick, steering its AI while active.</summary>
    internal interface IVillagerJob
    {
        bool Active { get; }
        Vector3 Target { get; }
        string Status { get; }
        void Think();
        bool Steer(BaseAI ai);
        void Cancel(string why = "");
    }
}
