/*
 * Sample BepInEx plug-ins that tests load by passing their types to Game. Each Awake calls
 * AddPiece, which builds a bare Piece GameObject costing 5 Wood at the Workbench and registers it
 * with Jotunn's PieceManager on the vanilla Hammer table. When Awake runs, PrefabManager must
 * already hold the Workbench and Wood prefabs. The mods differ only in GUID, display name and the
 * category they ask for. DrakkarMod adds nothing.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SampleMods
{
    /// <summary>Adds build pieces to the vanilla Hammer, as the collection's mods do.</summary>
    public abstract class SampleMod : BaseUnityPlugin
    {
        public Piece AddPiece(string prefabName, Piece.PieceCategory category = Piece.PieceCategory.Misc, string categoryName = null)
        {
            Piece piece = new GameObject(prefabName).AddComponent<Piece>();
            piece.m_name = "$" + prefabName;
            // The enum category is kept as given. A non-null categoryName in the PieceConfig below
            // names a custom category instead.
            piece.m_category = category;
            piece.m_craftingStation = PrefabManager.Instance.GetPrefab(CraftingStations.Workbench).GetComponent<CraftingStation>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = PrefabManager.Instance.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 5 } };
            // The piece is put on the vanilla Hammer table, not on any ELVOTIA table, so any
            // regrouping happens elsewhere.
            PieceManager.Instance.AddPiece(new CustomPiece(piece.gameObject, true, new PieceConfig { PieceTable = "Hammer", Category = categoryName }));
            return piece;
        }
    }

    [BepInPlugin("com.elvotia.pebble", "Pebble", "1.2.3")]
    public class PebbleMod : SampleMod
    {
        private void Awake()
        {
            AddPiece("pebble_cart");
            // Pebble's two pieces start in different vanilla categories: Misc by default, and
            // Furniture.
            AddPiece("pebble_post", Piece.PieceCategory.Furniture);
        }
    }

    [BepInPlugin("com.elvotia.brasseye", "Brass Eye", "2.0.0")]
    public class BrassEyeMod : SampleMod
    {
        private void Awake() { AddPiece("brasseye_lens"); }
    }

    [BepInPlugin("com.tradewind.tradewind", "TradeWind", "1.0.0")]
    public class TradeWindMod : SampleMod
    {
        private void Awake() { AddPiece("tradewind_stall"); }
    }

    // Not a listed mod: its piece sits on the shared category of its own accord.
    [BepInPlugin("com.friend.banners", "Banners", "1.0.0")]
    [BepInDependency("com.cyvatra.cyvatra")]
    public class BannersMod : SampleMod
    {
        /// <summary>
        /// The named ELVOTIA category is the shared one that the tests later find on the vanilla
        /// Hammer.
        /// </summary>
        private void Awake() { AddPiece("banner_gold", categoryName: "ELVOTIA"); }
    }

    [BepInPlugin("com.other.lanterns", "Lanterns", "1.0.0")]
    public class LanternsMod : SampleMod
    {
        private void Awake() { AddPiece("lantern", Piece.PieceCategory.Furniture); }
    }

    /// <summary>
    /// No Awake and no pieces: a plug-in that is loaded but contributes nothing to any tab.
    /// </summary>
    [BepInPlugin("com.elvotia.landdrakkar", "Drakkar", "0.9.0")]
    public class DrakkarMod : BaseUnityPlugin { }
}
