// The host's part, and no more: plays BepInEx loading the plug-in into the game folder given, and
// the engine running a few frames, the game's message dialogs coming up after the first.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
    return 1;
}
Directory.CreateDirectory(args[0]);
Directory.SetCurrentDirectory(args[0]);

var plugin = typeof(MtgaMod.MtgaMod).GetCustomAttribute<BepInPlugin>();
Console.WriteLine($"[Info   :   BepInEx] Loading [{plugin.Name} {plugin.Version}]");
new GameObject("BepInEx_Manager").AddComponent<MtgaMod.MtgaMod>();

PlayerLoop.RunFrame();
new GameObject("SystemMessageManager").AddComponent<SystemMessageManager>();
for (var frame = 0; frame < 3; frame++)
{
    PlayerLoop.RunFrame();
}
return 0;
