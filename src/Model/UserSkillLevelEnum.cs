/*
 * Player skill tiers; any value other than all is sent by name as the rating request's user_group
 * filter.
 */
using BepInEx.Configuration;
using Microsoft.Data.Sqlite;

namespace MtgaMod.Model
{
    /// <summary>
    /// userSkillLevel
    /// </summary>
    public enum UserSkillLevelEnum : uint
    {
        all    = 0,
        bottom = 1,
        middle = 2,
        top    = 3
    }
}
