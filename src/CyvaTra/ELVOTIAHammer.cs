/*
 * Builds a second hammer from the vanilla Hammer prefab with its own Jotunn piece table, and moves
 * adopted build pieces between one category per owning mod and a shared category, depending on
 * which table the player is placing from. Register creates the table and the item once. Adopt and
 * CollectStrays record pieces in s_pieces and get one category per owning GUID from CategoryFor.
 * The SetPlaceMode Harmony patch calls OnPlaceMode before the game switches tables and Arrange
 * after it. A separate path lets QueueQuery store a hand pose under a lock, which DrainPose later
 * writes to config and applies to the loaded visuals.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace CyvaTra
{
    // The ELVOTIA Build Hammer: a clone of the vanilla Hammer with its own piece table.
    // Every piece it adopts gets a category named after the mod that added it, so the
    // table shows one tab per mod. While any other table is in use the pieces go back
    // onto the shared category, so nothing changes for anyone who does not use it.
    internal static class ELVOTIAHammer
    {
        /// <summary>
        /// PrefabName is the clone's name and the name CreateClonedPrefab registers. TableName is
        /// the name given to the CustomPieceTable.
        /// </summary>
        internal const string PrefabName = "ELVOTIA_Hammer";
        internal const string TableName = "ELVOTIAHammer";
        internal const string ItemName = "ELVOTIA Hammer";
        internal const string ItemDescription =
            "The forge's own hammer. Every ValmeRex build piece is here, sorted by the mod that added it.";

        /// <summary>
        /// True only while the player places from Table. It decides whether routed pieces show
        /// their per-mod category or the shared one.
        /// </summary>
        private static bool s_modView;
        /// <summary>
        /// Set only after every Register step succeeds, so a failed attempt can run again on a
        /// later call.
        /// </summary>
        private static bool s_registered;
        /// <summary>
        /// The cloned prefab, kept so ApplyEverywhere can re-pose the visual on the prefab itself
        /// as well as on the equipped copy.
        /// </summary>
        private static GameObject s_item;

        // The model keeps its own transform name inside the prefab, so a later pose
        // change can find it again by name.
        private const string VisualName = "elvotia_hammer_visual";

        // Hand-tuned against the shipped hammer.glb: the visual's origin sits in the
        // hand at (0,0,0.206), scaled down to 0.6.
        private static ConfigEntry<float> CfgPosX;
        private static ConfigEntry<float> CfgPosY;
        private static ConfigEntry<float> CfgPosZ;
        private static ConfigEntry<float> CfgRotX;
        private static ConfigEntry<float> CfgRotY;
        private static ConfigEntry<float> CfgRotZ;
        private static ConfigEntry<float> CfgScale;

        /// <summary>
        /// Used by ReadPose before Bind has run, by the "preset" query, and as the config defaults.
        /// </summary>
        private const float DefaultPosX = 0f;
        private const float DefaultPosY = 0f;
        private const float DefaultPosZ = 0.206f;
        private const float DefaultRotX = -90f;
        private const float DefaultRotY = 180f;
        private const float DefaultRotZ = 0f;
        private const float DefaultScale = 0.6f;

        /// <summary>
        /// One record per adopted prefab: the live Piece, plus the category and label it shows in
        /// mod view.
        /// </summary>
        private sealed class Routed
        {
            public Piece Piece;
            public string CategoryName;
            public Piece.PieceCategory Category;
            // Adopted by CollectStrays rather than routed for a listed mod.
            public bool Stray;
        }

        /// <summary>
        /// A value type, so the copy DrainPose takes under the lock cannot be changed by a later
        /// QueueQuery.
        /// </summary>
        private struct HammerPose
        {
            public float X;
            public float Y;
            public float Z;
            public float RotX;
            public float RotY;
            public float RotZ;
            public float Scale;

            public HammerPose(float x, float y, float z, float rotX, float rotY, float rotZ, float scale)
            {
                X = x;
                Y = y;
                Z = z;
                RotX = rotX;
                RotY = rotY;
                RotZ = rotZ;
                Scale = scale;
            }
        }

        /// <summary>
        /// Guards s_poseQueued and s_poseQueuedValue, the only pose state QueueQuery writes.
        /// </summary>
        private static readonly object s_poseGate = new object();
        private static bool s_poseQueued;
        private static HammerPose s_poseQueuedValue;

        /// <summary>
        /// Arrange logs only when the new split text differs from this one, so repeated calls stay
        /// quiet.
        /// </summary>
        private static string s_lastSummary = "";
        /// <summary>
        /// Keyed by the prefab's GetInstanceID, so adopting the same prefab again updates its
        /// record instead of adding a second table entry.
        /// </summary>
        private static readonly Dictionary<int, Routed> s_pieces = new Dictionary<int, Routed>();
        // Owning mod GUID -> its category.
        private static readonly Dictionary<string, Piece.PieceCategory> s_categoryByGuid =
            new Dictionary<string, Piece.PieceCategory>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// GUID to the unique label chosen by CategoryFor. s_guidByName is the reverse map, used to
        /// detect two mods asking for the same label.
        /// </summary>
        private static readonly Dictionary<string, string> s_nameByGuid =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> s_guidByName =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Becomes true on the first CollectStrays. OnPlaceMode needs it before it can rerun the
        /// collection with s_shared.
        /// </summary>
        private static bool s_haveShared;
        /// <summary>
        /// The shared category from the last Adopt or CollectStrays call. Outside mod view every
        /// routed piece goes back to it.
        /// </summary>
        private static Piece.PieceCategory s_shared;
        /// <summary>
        /// Cached by Register or by VanillaTable, then read by CollectStrays.
        /// </summary>
        private static PieceTable s_vanilla;

        // null until Register has succeeded.
        internal static PieceTable Table { get; private set; }

        internal static bool ModView { get { return s_modView; } }

        // Runs once from Jotunn's OnVanillaPrefabsAvailable and unsubscribes itself.
        internal static void Register()
        {
            // Unsubscribed first, so even an early return below cannot run the method again on a
            // later raise of the event.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // When disabled or already registered, Table stays as it is. While it is null, Adopt,
            // CollectStrays and Arrange do nothing.
            if (s_registered || !CyvaTraPlugin.EnableElvotiaHammer.Value) return;
            try
            {
                GameObject vanilla = PrefabManager.Instance.GetPrefab("Hammer");
                if (vanilla == null)
                {
                    Jotunn.Logger.LogWarning("ELVOTIA Hammer: the vanilla Hammer prefab is missing.");
                    return;
                }
                ItemDrop vanillaDrop = vanilla.GetComponent<ItemDrop>();
                // Any missing link in the chain yields null.
                PieceTable vanillaTable = vanillaDrop != null && vanillaDrop.m_itemData != null &&
                                          vanillaDrop.m_itemData.m_shared != null
                    ? vanillaDrop.m_itemData.m_shared.m_buildPieces
                    : null;
                if (vanillaTable == null)
                {
                    Jotunn.Logger.LogWarning("ELVOTIA Hammer: the vanilla Hammer has no piece table.");
                    return;
                }

                var tableConfig = new PieceTableConfig { CanRemovePieces = true, GuessUsage = false };
                var pieceTable = new CustomPieceTable(TableName, tableConfig);
                if (!PieceManager.Instance.AddPieceTable(pieceTable))
                {
                    Jotunn.Logger.LogWarning("ELVOTIA Hammer: the piece table was not accepted.");
                    return;
                }
                // Copies the vanilla skill and menu flags, so building with this table trains the
                // same skill and behaves like the vanilla hammer's menu.
                Table = pieceTable.PieceTable;
                s_vanilla = vanillaTable;
                Table.m_skill = vanillaTable.m_skill;
                Table.m_canRemoveFeasts = vanillaTable.m_canRemoveFeasts;
                Table.m_hideAdvancedMenu = vanillaTable.m_hideAdvancedMenu;

                GameObject hammer = PrefabManager.Instance.CreateClonedPrefab(PrefabName, vanilla);
                // Every failure after the table was accepted sets Table back to null, so the
                // routing methods treat the hammer as absent.
                if (hammer == null) { Jotunn.Logger.LogWarning("ELVOTIA Hammer: the hammer clone failed."); Table = null; return; }
                ItemDrop drop = hammer.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    Jotunn.Logger.LogWarning("ELVOTIA Hammer: the clone has no item data.");
                    Table = null;
                    return;
                }
                // The clone shares its item data setup with the vanilla prefab, so the build table
                // is pointed at the custom one here.
                drop.m_itemData.m_shared.m_buildPieces = Table;
                drop.m_itemData.m_shared.m_maxStackSize = 1;
                s_item = hammer;

                // Swap the vanilla mesh under the clone's attach point for hammer.glb.
                AttachModel(hammer);

                // LoadIcon returns null whenever logo.png is missing or cannot be decoded.
                var config = new ItemConfig
                {
                    Name = ItemName,
                    Description = ItemDescription,
                    Icon = LoadIcon(),
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    Amount = 1
                };
                config.AddRequirement("Wood", 4, 0);
                config.AddRequirement("Stone", 2, 0);
                if (!ItemManager.Instance.AddItem(new CustomItem(hammer, fixReference: true, config)))
                {
                    Jotunn.Logger.LogWarning("ELVOTIA Hammer: the item was not accepted.");
                    Table = null;
                    return;
                }
                // Assigned again after AddItem, so the clone ends up pointing at the custom table
                // whatever the item registration did to its shared data.
                drop.m_itemData.m_shared.m_buildPieces = Table;
                s_registered = true;
                Jotunn.Logger.LogInfo("ELVOTIA Hammer: registered. Workbench recipe is 4 Wood and 2 Stone.");
            }
            catch (Exception ex)
            {
                // Any exception leaves Table null, with the same effect as the early returns
                // above.
                Table = null;
                Jotunn.Logger.LogWarning("ELVOTIA Hammer: registration failed: " + ex);
            }
        }

        // Find the clone's attach transform, hang hammer.glb off it, and hide the
        // vanilla renderers under it.
        private static void AttachModel(GameObject item)
        {
            // Depth-first search for a transform named "attach". Without one, the model hangs off
            // the item root.
            Transform attach = FindNamed(item.transform, "attach");
            if (attach == null) attach = item.transform;
            // Collected before the model is parented, so this list holds only the vanilla
            // renderers and the new model stays visible.
            Renderer[] vanilla = attach.GetComponentsInChildren<Renderer>(true);
            GameObject model = HammerGlb.Load("hammer.glb");
            // Returns before any renderer is disabled, so when the load fails the vanilla mesh is
            // still shown.
            if (model == null)
            {
                Jotunn.Logger.LogWarning("ELVOTIA Hammer: hammer.glb did not load. The vanilla hammer mesh stays.");
                return;
            }
            for (int i = 0; i < vanilla.Length; i++)
            {
                if (vanilla[i] != null) vanilla[i].enabled = false;
            }
            // This name is how ApplyNamed finds the visual later, on the prefab and on equipped
            // copies.
            model.name = VisualName;
            // worldPositionStays is false, so the pose applied next is read as local to the attach
            // point.
            model.transform.SetParent(attach, false);
            ApplyLocal(model.transform, ReadPose());
            // The model takes the attach point's layer.
            int layer = attach.gameObject.layer;
            // The lookup includes inactive children, so every part of the model takes the layer.
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) all[i].gameObject.layer = layer;
        }

        /// <summary>
        /// Pre-order depth-first search that returns the first transform with the exact name, or
        /// null when none matches.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = FindNamed(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        // -------------------------------------------------------------------
        // Config

        internal static void Bind(ConfigFile config)
        {
            // Until this runs CfgScale is null, which is what ReadPose and WritePose check.
            CfgPosX = config.Bind<float>("Hammer", "PosX", DefaultPosX, "Metres, hand local space. Left and right in the fist.");
            CfgPosY = config.Bind<float>("Hammer", "PosY", DefaultPosY, "Metres, hand local space. Up and down.");
            CfgPosZ = config.Bind<float>("Hammer", "PosZ", DefaultPosZ, "Metres along the arm. The hand bone points back, so a positive value brings the grip out of the fist.");
            CfgRotX = config.Bind<float>("Hammer", "RotX", DefaultRotX, "Pitch, degrees.");
            CfgRotY = config.Bind<float>("Hammer", "RotY", DefaultRotY, "Yaw, degrees. 180 turns the head out of the hand. 0 points it back up the arm.");
            CfgRotZ = config.Bind<float>("Hammer", "RotZ", DefaultRotZ, "Roll, degrees.");
            CfgScale = config.Bind<float>("Hammer", "Scale", DefaultScale, "Size of hammer.glb in the hand.");
        }

        internal static string PosePage()
        {
            // Reads an embedded resource. When it is missing, the caller gets a short HTML notice
            // instead.
            using (Stream stream = typeof(ELVOTIAHammer).GetTypeInfo().Assembly.GetManifestResourceStream("CyvaTra.HammerPose.html"))
            {
                if (stream == null) return "<p>Hammer placement page is missing from the DLL.</p>";
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns a queued but not yet applied pose in preference to config, so a page that reads
        /// right after a change sees the new value. Values use invariant culture and at most three
        /// decimals: 0.2064 becomes 0.206 and -90 becomes -90.
        /// </summary>
        internal static string PoseJson()
        {
            HammerPose pose = ReadPose();
            lock (s_poseGate)
            {
                if (s_poseQueued) pose = s_poseQueuedValue;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "{{\"x\":{0:0.###},\"y\":{1:0.###},\"z\":{2:0.###},\"rx\":{3:0.###},\"ry\":{4:0.###},\"rz\":{5:0.###},\"scale\":{6:0.###}}}",
                pose.X, pose.Y, pose.Z, pose.RotX, pose.RotY, pose.RotZ, pose.Scale);
        }

        // The request is parsed here and only queued; DrainPose applies it on the
        // main thread.
        internal static void QueueQuery(string query)
        {
            // Starts from the current config pose, so any key the query leaves out keeps its
            // value.
            Dictionary<string, string> q = ParseQuery(query);
            HammerPose next = ReadPose();
            // Query keys ignore case but this value does not. "preset=back" sets Z to -0.206 and
            // RotY to 0, and any other preset value, including "Back", restores the defaults.
            if (q.TryGetValue("preset", out string preset) && preset == "back")
            {
                next = new HammerPose(0f, 0f, -DefaultPosZ, DefaultRotX, 0f, 0f, DefaultScale);
            }
            else if (q.ContainsKey("preset"))
            {
                next = DefaultPose();
            }
            else
            {
                // Values are clamped, not rejected. For example, x=2 gives 1.5, while x=abc keeps
                // the current X.
                next.X = Pick(q, "x", next.X, -1.5f, 1.5f);
                next.Y = Pick(q, "y", next.Y, -1.5f, 1.5f);
                next.Z = Pick(q, "z", next.Z, -1.5f, 1.5f);
                next.RotX = Pick(q, "rx", next.RotX, -180f, 180f);
                next.RotY = Pick(q, "ry", next.RotY, -180f, 180f);
                next.RotZ = Pick(q, "rz", next.RotZ, -180f, 180f);
                next.Scale = Pick(q, "scale", next.Scale, 0.05f, 2.5f);
            }
            // Only the latest request survives. If two arrive before a drain, the first is
            // overwritten.
            lock (s_poseGate)
            {
                s_poseQueued = true;
                s_poseQueuedValue = next;
            }
        }

        /// <summary>
        /// Copies and clears the slot under the lock, then writes config and transforms outside it.
        /// With nothing queued it returns without touching config.
        /// </summary>
        internal static void DrainPose()
        {
            bool had;
            HammerPose pose;
            lock (s_poseGate)
            {
                had = s_poseQueued;
                pose = s_poseQueuedValue;
                s_poseQueued = false;
            }
            if (!had) return;
            WritePose(pose);
            ApplyEverywhere(pose);
        }

        private static HammerPose DefaultPose()
        {
            return new HammerPose(
                DefaultPosX, DefaultPosY, DefaultPosZ,
                DefaultRotX, DefaultRotY, DefaultRotZ,
                DefaultScale);
        }

        private static HammerPose ReadPose()
        {
            // Only CfgScale is checked. Bind assigns all seven entries together.
            if (CfgScale == null) return DefaultPose();
            return new HammerPose(
                CfgPosX.Value, CfgPosY.Value, CfgPosZ.Value,
                CfgRotX.Value, CfgRotY.Value, CfgRotZ.Value,
                CfgScale.Value);
        }

        private static void WritePose(HammerPose pose)
        {
            if (CfgScale == null) return;
            CfgPosX.Value = pose.X;
            CfgPosY.Value = pose.Y;
            CfgPosZ.Value = pose.Z;
            CfgRotX.Value = pose.RotX;
            CfgRotY.Value = pose.RotY;
            CfgRotZ.Value = pose.RotZ;
            CfgScale.Value = pose.Scale;
        }

        /// <summary>
        /// Updates the prefab and the local player's VisEquipment subtree. Visuals on other players
        /// are not touched here.
        /// </summary>
        private static void ApplyEverywhere(HammerPose pose)
        {
            if (s_item != null)
            {
                ApplyNamed(s_item.transform, pose);
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;
            VisEquipment visuals = player.GetComponentInChildren<VisEquipment>();
            if (visuals != null) ApplyNamed(visuals.transform, pose);
        }

        private static void ApplyNamed(Transform root, HammerPose pose)
        {
            // Includes inactive objects and re-poses every transform named VisualName, so any
            // number of copies are handled.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || all[i].name != VisualName) continue;
                ApplyLocal(all[i], pose);
            }
        }

        private static void ApplyLocal(Transform visual, HammerPose pose)
        {
            // The 0.05 floor also covers values set directly in config. For example, a Scale of 0
            // is applied as 0.05.
            float scale = pose.Scale;
            if (scale < 0.05f) scale = 0.05f;
            visual.localPosition = new Vector3(pose.X, pose.Y, pose.Z);
            visual.localRotation = Quaternion.Euler(pose.RotX, pose.RotY, pose.RotZ);
            visual.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>
        /// Returns the current value when the key is absent or does not parse, and otherwise clamps
        /// it to min and max.
        /// </summary>
        private static float Pick(Dictionary<string, string> map, string key, float current, float min, float max)
        {
            if (!map.TryGetValue(key, out string raw)) return current;
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return current;
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Splits on '&amp;' and then on the first '='. "?x=0.1&amp;ry=-90&amp;flag" gives x="0.1",
        /// ry="-90" and flag="". '+' becomes a space only in values, and a repeated key keeps its
        /// last value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return map;
            if (query[0] == '?') query = query.Substring(1);
            string[] pieces = query.Split('&');
            for (int i = 0; i < pieces.Length; i++)
            {
                string one = pieces[i];
                if (one.Length == 0) continue;
                int eq = one.IndexOf('=');
                string k = eq >= 0 ? one.Substring(0, eq) : one;
                string v = eq >= 0 ? one.Substring(eq + 1) : "";
                map[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return map;
        }

        // ============================================================
        // Routing

        internal static void Adopt(string guid, Piece piece, GameObject prefab, Piece.PieceCategory sharedCategory)
        {
            // Recorded even when the call returns early, so the shared category is known for later
            // routing.
            s_shared = sharedCategory;
            if (piece == null || Table == null || prefab == null) return;
            // A new record also adds the prefab to Table's list, once.
            int id = prefab.GetInstanceID();
            Routed routed;
            if (!s_pieces.TryGetValue(id, out routed))
            {
                routed = new Routed();
                s_pieces[id] = routed;
                if (!Table.m_pieces.Contains(prefab)) Table.m_pieces.Add(prefab);
            }
            routed.Piece = piece;
            routed.Category = CategoryFor(guid);
            routed.CategoryName = s_nameByGuid.TryGetValue(guid, out string n) ? n : guid;
            // The piece is routed according to the current view. ApplyCategories routes it again
            // on the next table switch.
            piece.m_category = s_modView ? routed.Category : sharedCategory;
        }

        // Adopts the pieces on the vanilla hammer's table that sit on the shared
        // category, or on a category this class created for their mod.
        internal static int CollectStrays(Piece.PieceCategory shared)
        {
            // Returns the number of strays held, including those adopted on earlier passes.
            s_shared = shared;
            s_haveShared = true;
            if (Table == null) return 0;
            PieceTable vanilla = VanillaTable();
            if (vanilla == null || vanilla.m_pieces == null) return 0;
            Dictionary<string, string> owners = null;
            int count = 0;
            foreach (GameObject prefab in vanilla.m_pieces)
            {
                // Pieces already adopted, and the repair and remove tools, are skipped. A stray
                // adopted on an earlier pass still counts, so the total stays the same.
                if (prefab == null) continue;
                if (s_pieces.TryGetValue(prefab.GetInstanceID(), out Routed adopted))
                {
                    if (adopted.Stray && adopted.Piece != null) count++;
                    continue;
                }
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null || piece.m_repairPiece || piece.m_removePiece) continue;

                // A piece is ours if it is on the shared category, or if an earlier
                // pass already moved it onto the category its mod owns.
                if (piece.m_category != shared && !OwnsCategory(piece.m_category)) continue;

                // Clears the piece's crafting station when UnlockByDefault is on.
                if (CyvaTraPlugin.UnlockByDefault != null && CyvaTraPlugin.UnlockByDefault.Value)
                    piece.m_craftingStation = null;

                // Built lazily, at most once per pass, and only if a candidate piece turns up.
                if (owners == null) owners = PrefabOwners();
                string guid;
                // Pieces whose owner is unknown go into a category for "ELVOTIA".
                if (!owners.TryGetValue(prefab.name, out guid) || string.IsNullOrEmpty(guid)) guid = "ELVOTIA";

                // Adopt creates or updates the record first, so the lookup on the next line always
                // finds it.
                Adopt(guid, piece, prefab, shared);
                s_pieces[prefab.GetInstanceID()].Stray = true;
                count++;
            }
            return count;
        }

        internal static void OnPlaceMode(PieceTable buildPieces)
        {
            // False when Table is null or another table is chosen. For example, switching to the
            // vanilla Hammer sends every routed piece back to s_shared, and Arrange is skipped.
            s_modView = Table != null && buildPieces == Table;
            // Reruns the collection so pieces added to the vanilla table since the last pass are
            // picked up.
            if (s_modView && s_haveShared) CollectStrays(s_shared);
            ApplyCategories();
            if (s_modView) Arrange();
        }

        // Idempotent. Rebuilds the table's categories, one per mod, sorted by name,
        // and logs the split whenever it changes.
        internal static void Arrange()
        {
            if (Table == null) return;
            // Pieces are grouped by category with a linear search. A bucket's label comes from the
            // first record that lands in it.
            List<Bucket> buckets = new List<Bucket>();
            foreach (Routed routed in s_pieces.Values)
            {
                if (routed.Piece == null) continue;
                Bucket bucket = null;
                for (int i = 0; i < buckets.Count; i++)
                    if (buckets[i].Category == routed.Category) { bucket = buckets[i]; break; }
                if (bucket == null) { bucket = new Bucket { Name = routed.CategoryName, Category = routed.Category }; buckets.Add(bucket); }
                bucket.Count++;
            }
            // Sorted by label using ordinal comparison that ignores case.
            buckets.Sort(delegate(Bucket a, Bucket b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });

            // Rebuilt from scratch, so the table lists only categories that hold at least one live
            // piece.
            Table.m_categories.Clear();
            Table.m_categoryLabels.Clear();
            int total = 0;
            StringBuilder sb = new StringBuilder();
            foreach (Bucket bucket in buckets)
            {
                Table.m_categories.Add(bucket.Category);
                Table.m_categoryLabels.Add(bucket.Name);
                total += bucket.Count;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(bucket.Name).Append('=').Append(bucket.Count);
            }
            // When the selected category is gone from the rebuilt list, the first one is selected.
            if (Table.m_categories.Count > 0 && !Table.m_categories.Contains(Table.GetSelectedCategory()))
                Table.SetCategory(0);

            string summary = sb.ToString();
            // The summary reads like "Alpha=3, Beta=12". A pass with the same split logs nothing.
            if (summary != s_lastSummary)
            {
                s_lastSummary = summary;
                Jotunn.Logger.LogInfo("ELVOTIA Hammer: " + total + " pieces in " + Table.m_categories.Count + " categories. " + summary);
            }
        }

        private sealed class Bucket
        {
            public string Name;
            public Piece.PieceCategory Category;
            public int Count;
        }

        /// <summary>
        /// Routes every live record by the current view. Records whose Piece is null are skipped.
        /// </summary>
        private static void ApplyCategories()
        {
            foreach (Routed routed in s_pieces.Values)
            {
                if (routed.Piece == null) continue;
                routed.Piece.m_category = s_modView ? routed.Category : s_shared;
            }
        }

        /// <summary>
        /// A found table is cached. A null result is not cached, so the next call looks again.
        /// </summary>
        private static PieceTable VanillaTable()
        {
            if (s_vanilla != null) return s_vanilla;
            GameObject hammer = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("Hammer") : null;
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            s_vanilla = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_buildPieces
                : null;
            return s_vanilla;
        }

        /// <summary>
        /// Linear scan over the categories created by CategoryFor.
        /// </summary>
        private static bool OwnsCategory(Piece.PieceCategory category)
        {
            foreach (Piece.PieceCategory owned in s_categoryByGuid.Values)
                if (owned == category) return true;
            return false;
        }

        // Prefab name -> owning mod GUID, read from Jotunn's ModRegistry.
        private static Dictionary<string, string> PrefabOwners()
        {
            // When two registrations share a prefab name, the later one wins.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (CustomPrefab custom in ModRegistry.GetPrefabs())
            {
                if (custom == null || custom.Prefab == null || custom.SourceMod == null) continue;
                string guid = custom.SourceMod.GUID;
                if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(custom.Prefab.name)) continue;
                map[custom.Prefab.name] = guid;
            }
            return map;
        }

        /// <summary>
        /// Creates one category per GUID and reuses it afterwards. If three GUIDs all resolve to
        /// "Builds", they get "Builds", "Builds 2" and "Builds 3".
        /// </summary>
        private static Piece.PieceCategory CategoryFor(string guid)
        {
            Piece.PieceCategory existing;
            if (s_categoryByGuid.TryGetValue(guid, out existing)) return existing;

            // A mod whose name already is the hub's bucket would share its page with it.
            string name = DisplayName(guid);
            // The hub's name comes from config, with "ELVOTIA" as the fallback when that entry is
            // not bound.
            string hubName = CyvaTraPlugin.CategoryName != null ? CyvaTraPlugin.CategoryName.Value : "ELVOTIA";
            // A mod named like the hub, for example "ELVOTIA", becomes "ELVOTIA pieces".
            if (string.Equals(name, hubName, StringComparison.OrdinalIgnoreCase)) name += " pieces";

            // Two mods can ask for the same name; a PieceTable has to hold distinct ones.
            int suffix = 2;
            string unique = name;
            string owner;
            while (s_guidByName.TryGetValue(unique, out owner) && !string.Equals(owner, guid, StringComparison.OrdinalIgnoreCase))
            {
                unique = name + " " + suffix;
                suffix++;
            }
            s_guidByName[unique] = guid;
            s_nameByGuid[guid] = unique;
            // The category is created through Jotunn under the unique label.
            Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory(unique);
            s_categoryByGuid[guid] = category;
            return category;
        }

        /// <summary>
        /// Prefers the plugin's metadata name. Failing that, it takes the text after the last dot,
        /// so "a.b.Stone" gives "Stone", while "abc." keeps the whole GUID.
        /// </summary>
        private static string DisplayName(string guid)
        {
            PluginInfo info;
            if (!string.IsNullOrEmpty(guid) && Chainloader.PluginInfos.TryGetValue(guid, out info) && info.Metadata != null)
            {
                string n = info.Metadata.Name;
                if (!string.IsNullOrWhiteSpace(n)) return n.Trim();
            }
            if (string.IsNullOrEmpty(guid)) return "ELVOTIA";
            int dot = guid.LastIndexOf('.');
            return dot >= 0 && dot < guid.Length - 1 ? guid.Substring(dot + 1) : guid;
        }

        private static Sprite LoadIcon()
        {
            try
            {
                using (Stream stream = typeof(ELVOTIAHammer).GetTypeInfo().Assembly.GetManifestResourceStream("CyvaTra.logo.png"))
                {
                    if (stream == null) return null;
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        // A 2x2 placeholder texture, which LoadImage resizes to the PNG's size.
                        // The sprite is centred at 100 pixels per unit.
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!ImageConversion.LoadImage(texture, buffer.ToArray())) return null;
                        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("ELVOTIA Hammer: icon failed, keeping the hammer icon. " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Hooks Player.SetPlaceMode with a prefix and a postfix.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "SetPlaceMode")]
    internal static class ELVOTIAHammerPlacePatch
    {
        // Routes the categories before the game takes up the new table.
        private static void Prefix(PieceTable buildPieces) => ELVOTIAHammer.OnPlaceMode(buildPieces);

        // Rearranges once more after the game has set the table up.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryLow)]
        private static void Postfix(PieceTable buildPieces)
        {
            // Runs only for this hammer's table. VeryLow priority places it after other postfixes.
            if (buildPieces != null && buildPieces == ELVOTIAHammer.Table) ELVOTIAHammer.Arrange();
        }
    }
}
