/*
 * Plain data types for robots and their assigned work, per-gear upgrade counters and per-player
 * active effects. They are serialized to JSON as part of SaveState in Store, and only Robot.Busy
 * holds any logic.
 */
using System.Collections.Generic;

namespace CompanyRnD
{
    internal class Project
    {
        public string GearId;
        public string Track;
        public string InputItem;
        public string Palette;
        public int InputValue;
        public int FinishQuota;
        public bool CancelAllowed;
    }

    internal class Production
    {
        public string GearId;
        public int FinishQuota;
        public bool Repeat = true;
    }

    internal class Robot
    {
        public string Name;
        public string Palette = "factory";
        /// <summary>
        /// Maps a key to a count; Store.Load adds the counts from legacy saves' stock into the
        /// first robot's entries here.
        /// </summary>
        public Dictionary<string, int> Ready = new Dictionary<string, int>();
        public Project Current;
        public Production Making;
        /// <summary>True once the robot has been put down somewhere.</summary>
        public bool Placed;
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        /// <summary>
        /// True while either a project or a production is assigned, so clearing only one of them
        /// leaves the robot busy.
        /// </summary>
        public bool Busy => Current != null || Making != null;
    }

    internal class GearProgress
    {
        public bool Unlocked;
        /// <summary>
        /// Starts at 1, while every other level and copy count here starts at 0.
        /// </summary>
        public int EffectLevel = 1;
        public int DurationLevel;
        public int EffectCopies;
        public int DurationCopies;
        public int YieldLevel;
        public int YieldCopies;
        public int CooldownLevel;
        public int CooldownCopies;
    }

    internal class ActiveEffect
    {
        public string GearId;
        public int Level;
        public int MoonsLeft;
        public bool Permanent;
        public int UntilQuota = -1;
    }
}
