/*
 * Loads card notes from a JSON file into a name-to-note map the first time CardMemoMap is read,
 * and GetCardMemo turns a note into display text when the DisplayCardMemo setting is on. If
 * reading or parsing fails, an empty map is stored instead, so the file is not read again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MtgaMod.Model;
using Newtonsoft.Json;
using MtgaMod.Config;

using MtgaMod.Helper;

namespace MtgaMod.Manager
{
    internal static class CardMemoManager
    {
        // 懒加载备注
        private static Dictionary<string, string> _cardMemoMap;

        public static Dictionary<string, string> CardMemoMap
        {
            get
            {
                try
                {
                    if (_cardMemoMap == null)
                    {
                        Log.Debug("初始化卡牌备注");
                        // 初始化阶段，重新创建 map
                        _cardMemoMap = new Dictionary<string, string>();

                        var cardMemoStr = File.ReadAllText(DirectoryHelper.MemoFilePath, Encoding.UTF8);
                        var jsonData = JsonConvert.DeserializeObject<List<CardMemo>>(cardMemoStr);

                        foreach (CardMemo memo in jsonData)
                        {
                            // Add throws on a duplicate or null name. One repeated name in the
                            // file therefore ends in the catch and drops every note, not just the
                            // duplicate.
                            _cardMemoMap.Add(memo.name, memo.memo);
                        }

                        Log.Debug($"成功加载 {_cardMemoMap.Count} 条卡牌备注");
                    }
                }
                catch (Exception)
                {
                    // 静默忽略读取或解析错误，确保不会影响业务流程
                    _cardMemoMap = new Dictionary<string, string>();
                }
                return _cardMemoMap;
            }
        }

        public static string GetCardMemo(string cardName)
        {
            if (!Configuration.DisplayCardMemo.Value)
            {
                return "";
            }

            // A name with no entry, or an entry whose note is null, leaves memo null and gives an
            // empty string. A null cardName makes TryGetValue throw.
            _ = CardMemoMap.TryGetValue(cardName, out var memo);
            return memo != null ? $"\n备注：{memo}" : "";
        }
    }
}
