/*
 * Makes a click on a game entity submit that entity's action at once when exactly one active
 * interaction is recorded for it. An active variant workflow still receives the click first.
 * Entities with no recorded interactions, or with several active ones, are handled by the game's
 * own OnClick.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Wotc.Mtga.DuelScene.Interactions;
using Wotc.Mtga.DuelScene.Interactions.ActionsAvailable;

namespace MtgaMod.Patch {
    class QuickActionPatch {
        [HarmonyPatch(typeof(ActionsAvailableWorkflow), "OnClick")]
        [HarmonyPrefix]
        public static bool OnClickPrefix(ActionsAvailableWorkflow __instance, IEntityView entity, SimpleInteractionType clickType, ref Dictionary<uint, List<GreInteraction>> ____actionsByInstanceId) {
            IClickableWorkflow currentVariant = Traverse.Create(__instance).Field("_currentVariant").GetValue() as IClickableWorkflow;
            if (currentVariant != null) {
                currentVariant.OnClick(entity, clickType);
                return false;
            } else
            {
                if (!____actionsByInstanceId.TryGetValue(entity.InstanceId, out var greInteractions))
                {
                    return true;
                }
                // For example, an entity with three interactions of which one IsActive has that
                // one submitted through the private SubmitAction; with two active ones this
                // returns true and the game handles the choice.
                var activeInteractions = greInteractions.Where(x => x.IsActive).ToList();
                if (activeInteractions.Count == 1)
                {
                    Traverse.Create(__instance).Method("SubmitAction", new System.Type[] { typeof(GreInteraction) }).GetValue(new object[] { activeInteractions[0] });
                    return false;
                }
                return true;
            }
        }

    }
}
