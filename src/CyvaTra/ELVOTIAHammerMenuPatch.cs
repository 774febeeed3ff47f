/*
 * Two Harmony prefixes repair piece data before the game reads it: one before the requirements
 * check, and one in place of the build-menu button's search-term refresh. Each repaired piece
 * produces at most one warning for the session.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace CyvaTra
{
    // Builds the search terms of a build-menu button from the piece name and its
    // cost items, after repairing pieces whose name or cost list would break it.
    [HarmonyPatch]
    internal static class ELVOTIAHammerMenuPatch
    {
        /// <summary>
        /// Holds the instance IDs of pieces already reported. It is never cleared, and only the
        /// first fault found on a piece is logged; later faults on the same piece are repaired
        /// silently.
        /// </summary>
        private static readonly HashSet<int> s_reported = new HashSet<int>();

        [HarmonyPatch(typeof(BuildUiPieceButton), "RefreshSearchTerm")]
        private static bool Prefix(BuildUiPieceButton __instance)
        {
            List<string> terms = __instance.LocalizedSearchTerms;
            if (terms == null) { return false; }
            terms.Clear();

            Piece piece = __instance.Piece;
            if (piece == null) { return false; }

            Scrub(piece);
            AddTerm(terms, piece.m_name);

            Piece.Requirement[] resources = piece.m_resources;
            // Scrub has already replaced a null list with an empty one, so this normally goes on
            // to the loop.
            if (resources == null) { return false; }
            for (int i = 0; i < resources.Length; i++)
            {
                Piece.Requirement requirement = resources[i];
                ItemDrop item = requirement != null ? requirement.m_resItem : null;
                // A cost with no item, or whose item data is incomplete, adds no term.
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
                {
                    AddTerm(terms, item.m_itemData.m_shared.m_name);
                }
            }
            return false;
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void Prefix(Piece piece)
        {
            Scrub(piece);
        }

        private static void Scrub(Piece piece)
        {
            if (piece == null) { return; }

            if (string.IsNullOrEmpty(piece.m_name))
            {
                // Falls back to the GameObject name, or to "piece" when there is no GameObject.
                piece.m_name = piece.gameObject != null ? piece.gameObject.name : "piece";
                Report(piece, "has no name, so the build menu was using the prefab name");
            }

            if (piece.m_resources == null)
            {
                piece.m_resources = new Piece.Requirement[0];
                Report(piece, "has no cost list");
                // An empty list has no slots to check.
                return;
            }

            Piece.Requirement[] resources = piece.m_resources;
            for (int i = 0; i < resources.Length; i++)
            {
                Piece.Requirement requirement = resources[i];
                if (requirement == null)
                {
                    resources[i] = new Piece.Requirement();
                    Report(piece, "has an empty cost slot");
                    continue;
                }

                ItemDrop item = requirement.m_resItem;
                if (item == null) { continue; }
                if (item.m_itemData == null || item.m_itemData.m_shared == null || item.m_itemData.m_shared.m_name == null)
                {
                    string itemName = item.gameObject != null ? item.gameObject.name : item.name;
                    // The requirement stays in the list without an item, so the search-term loop
                    // skips it.
                    requirement.m_resItem = null;
                    Report(piece, "dropped a cost whose item '" + itemName + "' has no item data");
                }
            }
        }

        private static void AddTerm(List<string> terms, string token)
        {
            if (string.IsNullOrEmpty(token)) { return; }
            // Without a Localization instance, the raw token is used.
            string localized = Localization.instance != null ? Localization.instance.Localize(token) : token;
            if (string.IsNullOrEmpty(localized)) { return; }
            // Terms are stored lowercased with spaces removed, so "Stone Wall" becomes
            // "stonewall". Tabs and other whitespace are kept.
            terms.Add(localized.ToLowerInvariant().Replace(" ", ""));
        }

        private static void Report(Piece piece, string detail)
        {
            // HashSet.Add returns false for an ID it already holds, which ends the call.
            if (!s_reported.Add(piece.GetInstanceID())) { return; }
            // Uses the Unity object name when m_name is empty.
            string name = string.IsNullOrEmpty(piece.m_name) ? piece.name : piece.m_name;
            Jotunn.Logger.LogWarning("ELVOTIA Hammer: '" + name + "' " + detail + ". Right-click opens the build menu again.");
        }
    }
}
