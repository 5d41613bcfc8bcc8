/*
 * When the home page is activated, runs one update check per session. It compares the text of a
 * locally stored SHA-256 file against the repository tree returned by a public GitHub API call,
 * and prompts the player if that text is not found. If the updater executable exists, the prompt
 * can start it and quit the game.
 */
using HarmonyLib;
using System;

using System.Net;
using System.Net.Http;
using MtgaMod.Config;
using MtgaMod.Helper;
using MtgaMod.Manager;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MtgaMod.Patch
{
    internal class CheckModUpdatePatch
    {
        public const string API_URL = "https://api.github.com/repos/ObviDex/MTGA_Localization/git/trees/main";

        [HarmonyPatch(typeof(HomePageContentController), "Activate")]
        [HarmonyPostfix]
        private static void Postfix_HomePageContentController_Activate(ref bool active)
        {
            try
            {
                // Deactivation calls are ignored.
                if (!active) return;

                // Without the local hash file there is nothing to compare, so no request is made.
                if (!File.Exists(DirectoryHelper.Sha256FilePath)) return;

                if (ModManager.IgnoreModUpdate) return;
                // The flag is set before the request, so a later activation in the same session
                // skips the check even if this one fails.
                ModManager.IgnoreModUpdate = true;

                // Fire-and-forget: the task is discarded and Activate does not wait for the
                // network call.
                _ = CheckModUpdate();
                
                
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
        
        private static async Task CheckModUpdate()
        {
            string fileContent = File.ReadAllText(DirectoryHelper.Sha256FilePath);
            
            using (WebClient client = new WebClient())
            {
                string responseContent = await client.DownloadStringTaskAsync(API_URL);
                if (string.IsNullOrEmpty(responseContent) || string.IsNullOrEmpty(fileContent))
                    return;
                
                // Case-insensitive containment check: any occurrence of the stored text anywhere
                // in the response counts as up to date.
                if (!responseContent.ToUpper().Contains(fileContent.ToUpper()))
                {
                    string msgTitle = "汉化MOD更新提醒";
                    string msgStr = "检测到汉化MOD有新版本可用，建议更新以获得最佳体验。";
                    string updaterPath = Path.Combine(DirectoryHelper.BaseDirectory, "MtgaModUpdater.exe");

                    if (File.Exists(updaterPath))
                    {
                        string hintStr = "点击「确定」将自动关闭游戏并启动更新器，点击「取消」则在本次游戏中不再提示。\n您可以在配置文件中关闭自动更新检测。";
                        SystemMessageManager.Instance.ShowOkCancel(msgTitle, msgStr, () => {
                            // Existence is checked again because the file may have been removed
                            // while the dialog was open.
                            if (File.Exists(updaterPath))
                            {
                                // The updater is started with "--auto-update" before the game
                                // quits.
                                Process.Start(updaterPath, "--auto-update");
                                UnityEngine.Application.Quit();
                            }
                            else
                                Log.Debug("未找到更新器程序");
                        }, null, hintStr);
                    }
                    else
                    {
                        string hintStr = "本次游戏中将不再提示。\n您可以在配置文件中关闭自动更新检测。";
                        SystemMessageManager.Instance.ShowOk(msgTitle, msgStr, null, hintStr);
                    }
                }
            }
        }
    }
}
