// Stand-in for the game itself (its types live in the global namespace): the player, pieces
// and piece tables, items, the main menu, the network root, the menus whose visibility the
// host sets, localization and the build menu's button. The methods the plug-in patches are
// real methods, kept from inlining, and the stand-in calls them where the game would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, WoodCutting = 13 }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }

    public string m_name = "";
    public PieceCategory m_category;
    /// <summary>The vanilla tags the piece is also listed under.</summary>
    public int m_usage = 1;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_repairPiece;
    public bool m_removePiece;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Skills.SkillType m_skill;
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public bool m_hideAdvancedMenu;
    public Piece.PieceCategory m_selectedCategory;

    public Piece.PieceCategory GetSelectedCategory() { return m_selectedCategory; }

    public void SetCategory(int index)
    {
        if (m_categories.Count > 0) m_selectedCategory = m_categories[Mathf.Clamp(index, 0, m_categories.Count - 1)];
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Player : MonoBehaviour
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;

    public float m_health = 100f;
    public PieceTable m_buildPieces;
    /// <summary>What the player carries, by item name.</summary>
    public Dictionary<string, int> m_items = new Dictionary<string, int>();

    /// <summary>What TakeInput answered in the last frame.</summary>
    public bool TookInput { get; private set; }

    public bool IsDead() { return m_health <= 0f; }

    /// <summary>The game calls this when the player takes up a tool with a piece table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (buildPieces != null && !buildPieces.m_categories.Contains(buildPieces.GetSelectedCategory())) buildPieces.SetCategory(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            int have = m_items.TryGetValue(item, out int count) ? count : 0;
            if (mode != RequirementMode.IsKnown && have < requirement.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible() && !Minimap.InTextInput();
    }

    private void Update() { TookInput = TakeInput(); }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class PlayerController : MonoBehaviour
{
    private static float m_takeInputDelay;

    /// <summary>What TakeInput and InInventoryEtc answered in the last frame.</summary>
    public bool TookInput { get; private set; }
    public bool InInventory { get; private set; }

    public static void SetTakeInputDelay(float delay) { m_takeInputDelay = delay; }

    private void Update()
    {
        if (m_takeInputDelay > 0f) m_takeInputDelay -= Time.deltaTime;
        TookInput = TakeInput();
        InInventory = InInventoryEtc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return m_takeInputDelay <= 0f && !Console.IsVisible() && !Menu.IsVisible(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc() { return InventoryGui.IsVisible() || Minimap.InTextInput(); }
}

public class GameCamera : MonoBehaviour
{
    private void Update() { UpdateMouseCapture(); }

    // In play the camera holds the cursor; a menu or the inventory lets it go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || Minimap.InTextInput();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

public class VisEquipment : MonoBehaviour { }

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public TextMeshProUGUI m_versionLabel;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// The game's screens that the board keeps out of the way of; the host says which are up.
public static class Menu
{
    public static bool Shown;
    public static bool IsVisible() { return Shown; }
}

public static class Console
{
    public static bool Shown;
    public static bool IsVisible() { return Shown; }
}

public static class InventoryGui
{
    public static bool Shown;
    public static bool IsVisible() { return Shown; }
}

public static class Minimap
{
    public static bool TextInput;
    public static bool InTextInput() { return TextInput; }
}

public class Chat
{
    public static Chat instance;

    public bool m_dialogShown;
    public bool IsChatDialogWindowVisible() { return m_dialogShown; }
}

public static class ZInput
{
    // The stand-in has no gamepad, so no gamepad button ever goes down.
    public static bool GetButtonDown(string name) { return false; }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static void Show() { Cursor.visible = true; }
    public static void Hide() { Cursor.visible = false; }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) { m_words[key] = value; }

    /// <summary>Each $token with a word in the table becomes that word; other text stays.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; set; }
    public List<string> LocalizedSearchTerms { get; } = new List<string>();

    /// <summary>The game's own terms: the localized piece name in lower case.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshSearchTerm()
    {
        LocalizedSearchTerms.Clear();
        if (Piece != null) LocalizedSearchTerms.Add(Localization.instance.Localize(Piece.m_name).ToLowerInvariant());
    }
}
