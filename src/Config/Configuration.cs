/*
 * Binds each mod setting to an entry in the "config" section of a BepInEx ConfigFile and keeps the
 * returned entries in static properties that the rest of the mod reads through .Value. The
 * properties stay null until Initialization runs, so it must be called before any of them is read;
 * ModManager.InitConfig makes that call.
 */
using BepInEx.Configuration;
using MtgaMod.Model;

namespace MtgaMod.Config
{
    internal static class Configuration
    {
        public static ConfigEntry<string> FontName { get; private set; }
        public static ConfigEntry<string> DefaultFormat { get; private set; }
        public static ConfigEntry<bool> DisplayDraftRating { get; private set; }
        public static ConfigEntry<uint> DataAmountThreshold { get; private set; }
        public static ConfigEntry<UserSkillLevelEnum> UserSkillLevel { get; private set; }
        public static ConfigEntry<bool> AlwaysExportEnglishDeck { get; private set; }
        public static ConfigEntry<bool> DisplayAbilityHangerExtraInfo { get; private set; }
        public static ConfigEntry<bool> AlwaysPremier { get; private set; }
        public static ConfigEntry<bool> CheckDisconnection { get; private set; }
        public static ConfigEntry<bool> DisplayCardMemo { get; private set; }
        public static ConfigEntry<bool> CollectionUseFour { get; private set; }
        public static ConfigEntry<bool> AdvancedDraftRating { get; private set; }
        public static ConfigEntry<bool> ShowBoOneTimer { get; private set; }
        public static ConfigEntry<bool> AutoCheckModUpdate { get; private set; }
        public static ConfigEntry<string> PlayerNameReplacement { get; private set; }
        public static ConfigEntry<bool> QuickActionMode { get; private set; }

        /// <summary>
        /// Bind returns the value already stored in the file for that section and key when one
        /// exists, and otherwise writes the given default, so these defaults only apply to missing
        /// keys.
        /// </summary>
        public static void Initialization(ConfigFile config)
        {
            FontName = config.Bind("config", "FontName", "sourcehansans-medium", "fonts文件夹中的字体文件名称，可更换兼容字体");
            DefaultFormat = config.Bind("config", "DefaultFormat", "Standard", "新建套牌时套牌默认使用的赛制，例如：Standard、Explorer等");
            DisplayDraftRating = config.Bind("config", "DisplayDraftRating", true, "Mod是否在轮抓时显示对应单卡的17lands数据");
            // The uint cast makes Bind infer ConfigEntry<uint> to match the property type; a plain
            // 200 would infer int and not compile here. When ratings are fetched, card rows with
            // fewer games than this value are dropped.
            DataAmountThreshold = config.Bind("config", "DataAmountThreshold", (uint)200, "Mod将丢弃数据量小于多少的单卡17lands数据");
            // Left at all, rating requests carry no user_group filter; any other value is sent by
            // its enum name.
            UserSkillLevel = config.Bind("config", "UserSkillLevel", UserSkillLevelEnum.all, "筛选17lands数据来源的玩家水平");
            AlwaysExportEnglishDeck = config.Bind("config", "AlwaysExportEnglishDeck", true, "是否总是用英文导出套牌");
            DisplayAbilityHangerExtraInfo = config.Bind("config", "DisplayAbilityHangerExtraInfo", true, "是否显示卡牌侧边栏");
            // Defaults to true, which replaces BotDraft and MWM with PremierDraft or PickTwoDraft.
            AlwaysPremier = config.Bind("config", "AlwaysPremier", true, "是否在快抓或某些周中轮抓中显示真人轮抓17lands数据");
            CheckDisconnection = config.Bind("config", "CheckDisconnection", true, "是否开启掉线检测功能，检测到掉线后会弹窗提示");
            DisplayCardMemo = config.Bind("config", "DisplayCardMemo", false, "是否显示卡牌备注，卡牌备注需要按格式填写BepInEx/extras/memo.json");
            CollectionUseFour = config.Bind("config", "CollectionUseFour", false, "是否让收藏中总是按4张显示收藏进度");
            // Gates colour-specific rating lookups: with this off, any request that names a colour
            // group returns no data.
            AdvancedDraftRating = config.Bind("config", "AdvancedDraftRating", false, "是否开启高级轮抓评分功能");
            ShowBoOneTimer = config.Bind("config", "ShowBoOneTimer", false, "是否在BO1对局时显示剩余时间");
            AutoCheckModUpdate = config.Bind("config", "AutoCheckModUpdate", false, "是否开启自动检查mod版本，仅在配合更新器使用时有效");
            // Empty by default, which means no replacement; the description gives the expected
            // pattern=replacement pairs separated by semicolons.
            PlayerNameReplacement = config.Bind("config", "PlayerNameReplacement", "", "显示玩家名替换，格式：{正则}={替换后}分号分隔，如^(Player#12345)$=萌新;.*=旗鼓相当的对手");
            QuickActionMode = config.Bind("config", "QuickActionMode", false, "是否开启快速操作模式");
        }
    }
}
