/*
 * Plain data for one villager as saved with the village, holding identity, looks, family, state,
 * timings and packed text fields. Two derived properties read only State.
 */
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// One villager as saved with the village.
    /// </summary>
    public class VillagerRecord
    {
        public string Id = "";
        public string Name = "";
        public bool Female;
        public int HairIndex;
        public int BeardIndex;
        public float SkinTone;
        public int HairColorIndex;
        public string Talents = "";
        public string Memories = "";
        public List<string> Traits = new List<string>();
        public int MaxHealth = 100;
        public int Strength = 5;
        public int Level = 1;
        public string Role = "idle";
        public int Mood = 40;
        public string Bonds = "";
        public string Partner = "";
        public string MotherId = "";
        public string FatherId = "";
        public string PregnantBy = "";
        public int Decor;
        public int PartnerState;
        /// <summary>
        /// A fresh record starts as Arriving, so WantsBody is already true for it.
        /// </summary>
        public VillagerState State = VillagerState.Arriving;
        public string BedId = "";
        public string BodyId = "";
        public double StateUntil;
        public double JoinedAt;
        public long Following;
        public double LastMeal;
        public int MealValue;
        public int MealHealth;
        public int MealStamina;
        public int MealEitr;
        public int Comfort;
        public bool Striking;
        public double BornAt;
        public double LastBirthAt;
        public double AgeFrom;
        public double PartnerSince;
        public double DueAt;
        public string Skills = "";
        public string Lumber = "";
        public string Pack = "";
        public string Extra = "";

        /// <summary>That they are alive.</summary>
        public bool IsAlive => State != VillagerState.Dead;

        /// <summary>That they are physically present among the living, so worth putting somewhere and marching about.</summary>
        public bool WantsBody => State == VillagerState.Alive || State == VillagerState.Arriving || State == VillagerState.Injured;
    }

    /// <summary>
    /// Home, Alive and Idle share value 0 and are the same state. IsAlive is true for every state
    /// but Dead, including Away and Travelling. WantsBody is true only for 0, Arriving and Injured.
    /// </summary>
    public enum VillagerState { Home = 0, Alive = Home, Idle = Home, Arriving = 1, Travelling = 2, Away = 3, Injured = 4, Dead = 5 }
}
