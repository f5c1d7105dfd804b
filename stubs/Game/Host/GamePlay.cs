// Stand-in for the game's own play, as the host example drives it: the session's players and their loadouts, the
// lobby page, level states, player agents with hands, body, camera, inventory and damage, gear built from the
// game's data (GameTable) with its parts, and the player's actions (wield, fire, dry fire, reload, aim, flashlight,
// hits and kills, ammo, damage, downed and revived, pickups, placing). Each action calls the stand-in game's own
// methods, so the hooks on them run. Host-only (namespace GameHost): the plug-in never reaches it.
using CellMenu;
using Gear;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost;

public static class Game
{
    private static readonly List<Dam_EnemyDamageBase> Enemies = new();
    private static GameObject _world;
    private static int _enemyNumber;

    /// <summary>The game's managers and data, as the game has them before the lobby.</summary>
    public static void Start()
    {
        _world = new GameObject("Level");
        GameTable.Load();
        GameStateManager.Current = new GameObject("GameStateManager").AddComponent<GameStateManager>();
        GearManager.Current = new GameObject("GearManager").AddComponent<GearManager>();
        var shells = new GameObject("WeaponShellManager").AddComponent<WeaponShellManager>();
        shells.m_root = new GameObject("Shells");
        shells.m_shell_9mm_prefab = Shell("shell_9mm");
        shells.m_shell_45_ACP_prefab = Shell("shell_45acp");
        shells.m_shell_338_prefab = Shell("shell_338");
        shells.m_shell_12_Gauge_prefab = Shell("shell_12gauge");
        WeaponShellManager.Current = shells;
        var page = new GameObject("CM_PageLoadout").AddComponent<CM_PageLoadout>();
        page.m_playerLobbyBars = Enumerable.Range(0, SNet.Slots.PlayerSlots.Length)
            .Select(i => new GameObject("CM_PlayerLobbyBar " + i).AddComponent<CM_PlayerLobbyBar>()).ToArray();
        foreach (var bar in page.m_playerLobbyBars)
        {
            bar.m_playerModel = Body("Lobby figure", bar.transform);
            bar.m_playerModel.SetActive(false);
        }
        CM_PageLoadout.Current = page;
        // The game's own per-frame work of the local hands and the first-person render.
        Engine.LateUpdate += () =>
        {
            if (PlayerManager.GetLocalPlayerAgent() is { } local) local.FPItemHolder.LateUpdate();
        };
        Engine.PreCull += camera =>
        {
            if (camera.GetComponent<FPS_Render>() is { } render) render.OnPreCull();
        };
        State(eGameStateName.NoLobby);
    }

    private static GameObject Shell(string name)
    {
        var shell = GameTable.Model(name, ["shell_brass"], null, Vector3.zero);
        shell.SetActive(false);
        return shell;
    }

    /// <summary>A player joins the session in the first free slot, with the first gear of each slot chosen.</summary>
    public static SNet_Player Join(string nick, ulong lookup, bool local = false, bool bot = false, bool master = false)
    {
        int slot = Array.FindIndex(SNet.Slots.PlayerSlots, s => s.player == null);
        if (slot < 0) throw new InvalidOperationException("the lobby is full");
        var player = new SNet_Player { NickName = nick, Lookup = lookup, IsBot = bot, m_slot = slot };
        SNet.Slots.PlayerSlots[slot].player = player;
        SNet.LobbyPlayers.Add(player);
        if (local) SNet.LocalPlayer = player;
        if (master || SNet.Master == null) SNet.Master = player;
        var backpack = new PlayerBackpack();
        foreach (var slotGear in GameTable.Gears.GroupBy(g => g.Slot))
            backpack.Slots[slotGear.Key] = new BackpackItem { GearIDRange = GameTable.Range(slotGear.First()) };
        foreach (var type in new[] { AmmoType.Standard, AmmoType.Special, AmmoType.Class })
            backpack.AmmoStorage.InPack[type] = backpack.AmmoStorage.MaxCap[type] = 300;
        PlayerBackpackManager.Backpacks[lookup] = backpack;
        UpdateLobby();
        return player;
    }

    /// <summary>A player leaves the session.</summary>
    public static void Leave(SNet_Player player)
    {
        SNet.LobbyPlayers.Remove(player);
        foreach (var s in SNet.Slots.PlayerSlots) if (s.player == player) s.player = null;
        PlayerBackpackManager.Backpacks.Remove(player.Lookup);
        if (Agent(player) is { } agent)
        {
            PlayerManager.PlayerAgentsInLevel.Remove(agent);
            Object.Destroy(agent.gameObject);
        }
        UpdateLobby();
    }

    /// <summary>A player picks another gear for that gear's slot.</summary>
    public static void Choose(SNet_Player player, uint gearId)
    {
        var spec = GameTable.Gear(gearId) ?? throw new ArgumentException("no gear " + gearId);
        PlayerBackpackManager.Backpacks[player.Lookup].Slots[spec.Slot] = new BackpackItem { GearIDRange = GameTable.Range(spec) };
        UpdateLobby();
    }

    /// <summary>The lobby page rebuilds its bars for the players in their slots.</summary>
    public static void UpdateLobby()
    {
        var bars = CM_PageLoadout.Current?.m_playerLobbyBars;
        if (bars == null) return;
        for (int i = 0; i < bars.Length; i++) bars[i].UpdatePlayer(SNet.Slots.GetPlayerInSlot(i));
    }

    /// <summary>The game moves to a state, as its state machine would, and spends a frame in it.</summary>
    public static void State(eGameStateName state)
    {
        GameStateManager.Current.ChangeState(state);
        Engine.Step(1f / 60f);
    }

    /// <summary>Into the lobby.</summary>
    public static void Lobby()
    {
        State(eGameStateName.Lobby);
        UpdateLobby();
    }

    /// <summary>A level starts: it generates (the casing pools and the player manager are set up), the players'
    /// agents spawn with their gear, and the level is entered.</summary>
    public static void EnterLevel()
    {
        State(eGameStateName.Generating);
        WeaponShellManager.Current.SetupPools();
        PlayerManager.OnSpawned();
        foreach (var player in SNet.LobbyPlayers.ToArray()) Spawn(player);
        State(eGameStateName.InLevel);
    }

    /// <summary>The level ends: the agents and the level's objects are gone, and the game is back in the lobby.</summary>
    public static void LeaveLevel(bool failed = false)
    {
        if (failed) State(eGameStateName.ExpeditionFail);
        foreach (var agent in PlayerManager.PlayerAgentsInLevel) Object.Destroy(agent.gameObject);
        PlayerManager.PlayerAgentsInLevel.Clear();
        foreach (Transform t in Children(_world.transform)) Object.Destroy(t.gameObject);
        Enemies.Clear();
        Lobby();
    }

    private static Transform[] Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray();

    public static PlayerAgent Agent(SNet_Player player) =>
        PlayerManager.PlayerAgentsInLevel.FirstOrDefault(a => a != null && a.Owner == player);

    /// <summary>A player's agent: body, first-person hands and camera, inventory, damage and locomotion, and the
    /// gear of their backpack (first person for the local player, synced third-person copies for the others).</summary>
    public static PlayerAgent Spawn(SNet_Player player)
    {
        var go = new GameObject("PlayerAgent " + player.NickName);
        go.transform.SetParent(_world.transform, false);
        var agent = go.AddComponent<PlayerAgent>();
        agent.Owner = player;
        var body = Body("Body", go.transform);
        agent.AnimatorBody = body.GetComponent<Animator>();
        body.AddComponent<PlayerSyncModelData>();
        agent.Damage = go.AddComponent<Dam_PlayerDamageBase>();
        agent.Damage.Owner = agent;
        agent.Locomotion = go.AddComponent<PlayerLocomotion>();
        agent.Locomotion.m_currentState = new PLOC_Stand { m_owner = agent };
        agent.Inventory = go.AddComponent<PlayerInventoryBase>();
        agent.Inventory.Owner = agent;

        var camera = new GameObject("FPSCamera");
        camera.transform.SetParent(go.transform, false);
        camera.transform.localPosition = new Vector3(0, 1.6f, 0);
        agent.FPSCamera = camera.AddComponent<FPSCamera>();
        var hands = new GameObject("FPItemHolder");
        hands.transform.SetParent(camera.transform, false);
        agent.FPItemHolder = hands.AddComponent<FirstPersonItemHolder>();
        if (player.IsLocal)
        {
            camera.AddComponent<Camera>();
            var render = camera.AddComponent<FPS_Render>();
            render.m_fpsCamera = agent.FPSCamera;
            agent.FPSCamera.postProcessing = render;
            var itemCamera = new GameObject("ItemCamera");
            itemCamera.transform.SetParent(camera.transform, false);
            agent.FPItemHolder.m_ItemLayerCamera = render.m_itemCamera = itemCamera.AddComponent<Camera>();
            agent.FPItemHolder.FPSArms = Arms(hands.transform);
        }
        PlayerManager.PlayerAgentsInLevel.Add(agent);

        var backpack = PlayerBackpackManager.Backpacks.GetValueOrDefault(player.Lookup);
        if (backpack != null)
            foreach (var (slot, entry) in backpack.Slots)
            {
                var spec = GameTable.Gears.FirstOrDefault(g => g.Name == entry.GearIDRange.PublicGearName);
                if (spec == null) continue;
                agent.Inventory.m_items[slot] = SpawnGear(agent, spec, player.IsLocal, entry.GearIDRange);
            }
        if (player.IsLocal)
            foreach (var spec in GameTable.Items.GroupBy(i => i.Slot).Select(g => g.First()))
                agent.Inventory.m_items[spec.Slot] = SpawnItem(agent, spec);
        return agent;
    }

    /// <summary>A resource pack or consumable in the local player's hands (no gear parts, just its model).</summary>
    private static ItemEquippable SpawnItem(PlayerAgent owner, GameTable.ItemSpec spec)
    {
        var go = GameTable.Model(spec.Model, spec.Materials, owner.FPItemHolder.transform, Vector3.zero);
        go.name = spec.Name + " (1P)";
        ItemEquippable item = spec.Slot == InventorySlot.ResourcePack
            ? go.AddComponent<ResourcePackFirstPerson>()
            : go.AddComponent<ThrowingWeapon>();
        item.Setup(GameData.ItemDataBlock.GetBlock(spec.Id));
        item.m_isFirstPerson = true;
        item.Owner = owner;
        item.FPItemHolder = owner.FPItemHolder;
        item.ClipSize = item.m_clip = spec.Clip;
        go.SetActive(false);
        return item;
    }

    /// <summary>A gear built from the game's data: the item, its part holder and each part with its model, then
    /// the game's announcements (parts spawned, gear spawn complete).</summary>
    public static ItemEquippable SpawnGear(PlayerAgent owner, GameTable.GearSpec spec, bool firstPerson, GearIDRange range = null)
    {
        var go = new GameObject(spec.Name + (firstPerson ? " (1P)" : " (3P)"));
        var parent = firstPerson ? owner.FPItemHolder.transform : owner.AnimatorBody.GetBoneTransform(HumanBodyBones.RightHand) ?? owner.transform;
        go.transform.SetParent(parent, false);
        ItemEquippable item = (spec.Kind, firstPerson) switch
        {
            ("auto" or "semi" or "burst", true) => go.AddComponent<BulletWeapon>(),
            ("auto" or "semi" or "burst", false) => go.AddComponent<BulletWeaponSynced>(),
            ("shotgun", true) => go.AddComponent<Shotgun>(),
            ("shotgun", false) => go.AddComponent<ShotgunSynced>(),
            ("melee", true) => go.AddComponent<MeleeWeaponFirstPerson>(),
            ("melee", false) => go.AddComponent<MeleeWeaponThirdPerson>(),
            ("scanner", true) => go.AddComponent<EnemyScanner>(),
            ("glue", true) => go.AddComponent<GlueGun>(),
            ("mine", true) => go.AddComponent<MineDeployerFirstPerson>(),
            ("sentry", true) => go.AddComponent<SentryGunFirstPerson>(),
            _ => go.AddComponent<ItemEquippable>(),
        };
        item.Setup(GameData.ItemDataBlock.GetBlock(spec.Item));
        item.m_isFirstPerson = firstPerson;
        item.Owner = owner;
        item.FPItemHolder = owner.FPItemHolder;
        if (item is BulletWeapon gun)
        {
            item.ShellCasingData = new ShellCasingData { ShellCasingType = spec.Shell };
            gun.m_archeType = spec.Kind switch { "auto" => new BWA_Auto(), "burst" => new BWA_Burst(), _ => new BWA_Semi() };
            gun.m_archeType.m_weapon = gun;
            if (firstPerson) gun.m_magDropPool = MagPool(spec);
        }
        go.SetActive(false);

        var holder = BuildParts(spec, go.transform, range ?? GameTable.Range(spec));
        holder.m_animLeftHand = spec.Kind + "_left";
        holder.m_animRightHand = spec.Kind + "_right";
        item.GearPartHolder = holder;
        holder.OnAllPartsSpawned();
        if (firstPerson) item.OnGearSpawnComplete();
        else item.OnSyncedGearSpawnComplete();
        return item;
    }

    /// <summary>A gear's parts with no item, as the lobby shows it (menu) or the icon rig builds it (not in menu
    /// mode).</summary>
    public static GearPartHolder SpawnMenuGear(uint gearId, bool menu = true)
    {
        var spec = GameTable.Gear(gearId) ?? throw new ArgumentException("no gear " + gearId);
        var root = new GameObject(spec.Name + (menu ? " (menu)" : " (icon)"));
        var holder = BuildParts(spec, root.transform, GameTable.Range(spec), menu);
        holder.OnAllPartsSpawned();
        return holder;
    }

    private static GearPartHolder BuildParts(GameTable.GearSpec spec, Transform parent, GearIDRange range, bool menu = false)
    {
        var holderObject = new GameObject("GearPartHolder");
        holderObject.transform.SetParent(parent, false);
        var holder = holderObject.AddComponent<GearPartHolder>();
        holder.GearIDRange = range;
        holder.MenuMode = menu;
        foreach (var p in spec.Parts)
        {
            var part = GameTable.Model(p.Model, p.Materials, holderObject.transform, p.At);
            switch (p.Slot)
            {
                case eGearComponent.Receiver: holder.ReceiverPart = part; break;
                case eGearComponent.Front: holder.FrontPart = part; break;
                case eGearComponent.Stock: holder.StockPart = part; break;
                case eGearComponent.Sight: holder.SightPart = part; break;
                case eGearComponent.Mag: holder.MagPart = part; break;
                case eGearComponent.Flashlight: holder.FlashlightPart = part; break;
                case eGearComponent.Handle: holder.HandlePart = part; break;
                case eGearComponent.Head: holder.HeadPart = part; break;
                case eGearComponent.Neck: holder.NeckPart = part; break;
                case eGearComponent.Pommel: holder.PommelPart = part; break;
                case eGearComponent.Delivery: holder.DeliveryPart = part; break;
                case eGearComponent.Payload: holder.PayloadPart = part; break;
                case eGearComponent.Screen: holder.ScreenPart = part; break;
            }
        }
        return holder;
    }

    private static MagDropPool MagPool(GameTable.GearSpec spec)
    {
        var pool = new MagDropPool();
        var mag = spec.Parts.FirstOrDefault(p => p.Slot == eGearComponent.Mag);
        if (mag == null) return pool;
        for (int i = 0; i < 3; i++)
        {
            var dropped = GameTable.Model(mag.Model + " (dropped)", mag.Materials, _world.transform, Vector3.zero);
            dropped.SetActive(false);
            pool.m_freeInstances.AddLast(dropped);
        }
        return pool;
    }

    /// <summary>An item lying in the level as a pickup, announced by the item spawn manager.</summary>
    public static Item SpawnPickup(uint itemId, Vector3 at)
    {
        var spec = GameTable.Item(itemId) ?? throw new ArgumentException("no item " + itemId);
        var go = GameTable.Model(spec.Model, spec.Materials, _world.transform, at);
        go.name = spec.Name + " (pickup)";
        var item = go.AddComponent<Item>();
        item.Setup(GameData.ItemDataBlock.GetBlock(itemId));
        ItemSpawnManager.OnItemSpawned(item, itemId, ItemMode.Pickup);
        return item;
    }

    /// <summary>A body with a humanoid skeleton and its animator.</summary>
    private static GameObject Body(string name, Transform parent)
    {
        var body = new GameObject(name);
        body.transform.SetParent(parent, false);
        var animator = body.AddComponent<Animator>();
        var bones = new Dictionary<HumanBodyBones, Transform>();
        Transform Bone(HumanBodyBones bone, Transform under, float x, float y)
        {
            var t = new GameObject(bone.ToString()).transform;
            t.SetParent(under, false);
            t.localPosition = new Vector3(x, y, 0);
            bones[bone] = t;
            return t;
        }
        var hips = Bone(HumanBodyBones.Hips, body.transform, 0, 1f);
        var spine = Bone(HumanBodyBones.Spine, hips, 0, 0.1f);
        var chest = Bone(HumanBodyBones.Chest, spine, 0, 0.2f);
        var neck = Bone(HumanBodyBones.Neck, chest, 0, 0.2f);
        Bone(HumanBodyBones.Head, neck, 0, 0.1f);
        foreach (var (side, s) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            var shoulder = Bone(Enum.Parse<HumanBodyBones>(side + "Shoulder"), chest, 0.05f * s, 0.15f);
            var upper = Bone(Enum.Parse<HumanBodyBones>(side + "UpperArm"), shoulder, 0.1f * s, 0);
            var lower = Bone(Enum.Parse<HumanBodyBones>(side + "LowerArm"), upper, 0.25f * s, 0);
            Bone(Enum.Parse<HumanBodyBones>(side + "Hand"), lower, 0.25f * s, 0);
            var leg = Bone(Enum.Parse<HumanBodyBones>(side + "UpperLeg"), hips, 0.1f * s, -0.05f);
            var knee = Bone(Enum.Parse<HumanBodyBones>(side + "LowerLeg"), leg, 0, -0.45f);
            Bone(Enum.Parse<HumanBodyBones>(side + "Foot"), knee, 0, -0.45f);
        }
        var model = GameTable.Model("body_mesh", ["player_suit"], body.transform, Vector3.zero);
        Object.Destroy(model.GetComponent<MeshRenderer>());
        Object.Destroy(model.GetComponent<MeshFilter>());
        var skin = model.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = GameTable.Mesh("body_mesh");
        skin.sharedMaterials = new[] { GameTable.Material("player_suit") };
        skin.rootBone = hips;
        skin.bones = bones.Values.ToArray();
        foreach (var (bone, t) in bones) Engine.SetBone(animator, bone, t);
        return body;
    }

    /// <summary>The first-person arms: an animator, and a hand IK chain with its target per hand.</summary>
    private static PlayerFPSBody Arms(Transform hands)
    {
        var arms = Body("FPSArms", hands);
        var fps = arms.AddComponent<PlayerFPSBody>();
        fps.m_anim = arms.GetComponent<Animator>();
        foreach (var right in new[] { false, true })
        {
            var side = right ? "Right" : "Left";
            var target = new GameObject(side + "HandIKTarget").transform;
            target.SetParent(hands, false);
            var ik = arms.AddComponent<RootMotion.FinalIK.LimbIK>();
            ik.solver.bone1.transform = fps.m_anim.GetBoneTransform(right ? HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm);
            ik.solver.bone2.transform = fps.m_anim.GetBoneTransform(right ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
            ik.solver.bone3.transform = fps.m_anim.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            ik.solver.target = target;
            if (right) (fps.m_rightHandIK, fps.m_rightHandIKTarget) = (ik, target);
            else (fps.m_leftHandIK, fps.m_leftHandIKTarget) = (ik, target);
        }
        return fps;
    }

    // The player's actions. Each calls the game's own methods, as the game does on the player's input.

    public static ItemEquippable Wielded(PlayerAgent agent) => agent.Inventory.WieldedItem;

    public static void Wield(PlayerAgent agent, InventorySlot slot) => agent.Inventory.DoWieldItem(slot);

    /// <summary>The trigger: what the wielded item does when used (a shot or a dry fire, a swing, a scan...).</summary>
    public static void Fire(PlayerAgent agent)
    {
        switch (Wielded(agent))
        {
            case BulletWeaponSynced or ShotgunSynced: ((BulletWeapon)Wielded(agent)).Fire(); break;
            case BulletWeapon gun: gun.m_archeType.Fire(); break;
            case MeleeWeaponFirstPerson melee: melee.DoTriggerAttack(); melee.CurrentStateName = eMeleeWeaponState.Idle; break;
            case EnemyScanner scanner: scanner.Scan(); break;
            case GlueGun glue: glue.FireBurst(); break;
            case ThrowingWeapon thrown: thrown.Throw(); break;
            case ResourcePackFirstPerson pack: pack.ApplyPack(); break;
            case MineDeployerFirstPerson deployer:
                deployer.PlaceMine();
                var mine = GameTable.Model("mine_charge", ["tool_tank"], _world.transform, agent.transform.position).AddComponent<Item>();
                mine.Setup(GameData.ItemDataBlock.GetBlock(160));
                mine.name = "Mine (placed)";
                deployer.OnStickyMineSpawned(mine);
                break;
            case SentryGunFirstPerson sentry:
                sentry.PlaceOnGround();
                var placed = Object.Instantiate(sentry.gameObject, _world.transform);
                Object.Destroy(placed.GetComponent<SentryGunFirstPerson>());
                placed.AddComponent<SentryGunInstance>().Setup(sentry.ItemDataBlock);
                placed.SetActive(true);
                break;
            case null: break;
            default: throw new InvalidOperationException(Wielded(agent).PublicName + " cannot be used here");
        }
    }

    /// <summary>A reload asked for; <see cref="ReloadDone"/> ends it.</summary>
    public static bool Reload(PlayerAgent agent) => Wielded(agent)?.TryTriggerReloadAnimationSequence() ?? false;

    /// <summary>The reload ends: the clip is filled from the pack of its ammo.</summary>
    public static void ReloadDone(PlayerAgent agent)
    {
        if (Wielded(agent) is not { } item) return;
        var storage = PlayerBackpackManager.Backpacks[agent.Owner.Lookup].AmmoStorage;
        var type = PlayerAmmoStorage.GetAmmoTypeFromSlot(agent.Inventory.m_wieldedSlot);
        int before = item.GetCurrentClip();
        item.OnReloaded();
        if (storage.InPack.ContainsKey(type)) storage.InPack[type] = Math.Max(0, storage.InPack[type] - (item.GetCurrentClip() - before));
    }

    /// <summary>Aim down the sights (the right mouse button held) or let go.</summary>
    public static void Aim(PlayerAgent agent, bool on)
    {
        if (agent.Owner.IsLocal) Engine.SetMouseButton(1, on);
        agent.FPItemHolder.ItemAimTrigger = on;
        if (on) Wielded(agent)?.TriggerAimAnimationSequence();
    }

    public static void Flashlight(PlayerAgent agent, bool on) => Wielded(agent)?.SetFlashlightEnabled(on);

    /// <summary>A bullet of the player's hits an enemy for that damage; the enemy dies at zero health and the
    /// next hit finds a new one.</summary>
    public static bool HitEnemy(PlayerAgent agent, float damage, uint enemyType = 1)
    {
        var enemy = Enemies.FirstOrDefault(e => e != null && e.Health > 0 && e.EnemyTypeId == enemyType);
        if (enemy == null)
        {
            var go = new GameObject("Enemy " + ++_enemyNumber);
            go.transform.SetParent(_world.transform, false);
            enemy = go.AddComponent<Dam_EnemyDamageBase>();
            enemy.EnemyTypeId = enemyType;
            enemy.Health = enemy.HealthMax = 20f;
            Enemies.Add(enemy);
        }
        enemy.BulletDamage(damage, agent);
        return enemy.Health <= 0;
    }

    /// <summary>The clip emptied down to that many rounds (shots fired elsewhere).</summary>
    public static void SetClip(PlayerAgent agent, int rounds)
    {
        if (Wielded(agent) is { } item) item.m_clip = Math.Clamp(rounds, 0, item.ClipSize);
    }

    /// <summary>An ammo pack picked up: the pack of the wielded gun's ammo grows.</summary>
    public static void PickupAmmo(PlayerAgent agent, int bullets)
    {
        var slot = agent.Inventory.m_wieldedSlot;
        PlayerBackpackManager.Backpacks[agent.Owner.Lookup].AmmoStorage.PickupAmmo(PlayerAmmoStorage.GetAmmoTypeFromSlot(slot), bullets);
    }

    /// <summary>The player takes damage; at zero health a local player goes down, a teammate's health arrives
    /// from the network.</summary>
    public static void Damage(PlayerAgent agent, float damage)
    {
        if (agent.Owner.IsLocal)
        {
            agent.Damage.ReceiveDamage(damage);
            if (agent.Damage.Health <= 0) Down(agent);
        }
        else agent.Damage.ReceiveSetHealth(agent.Damage.Health - damage);
    }

    public static void Down(PlayerAgent agent)
    {
        if (agent.Owner.IsLocal)
        {
            agent.Damage.Health = 0;
            agent.Locomotion.ChangeState(new PLOC_Downed { m_owner = agent });
        }
        else agent.Damage.ReceiveSetHealth(0);
    }

    public static void Revive(PlayerAgent agent)
    {
        if (agent.Owner.IsLocal)
        {
            agent.Damage.Health = agent.Damage.HealthMax * 0.2f;
            agent.Locomotion.ChangeState(new PLOC_Stand { m_owner = agent });
        }
        else agent.Damage.ReceiveSetHealth(agent.Damage.HealthMax * 0.2f);
    }

    /// <summary>The level goes back to its last checkpoint.</summary>
    public static void Checkpoint() => CheckpointManager.ReloadCheckpoint();
}
