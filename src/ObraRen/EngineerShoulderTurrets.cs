/*
 * Pins each walker turret that an engineer summons to that engineer's body every frame, so it does
 * not roam. Tick runs once per frame from the plugin. It resolves the two body indices, drops
 * stale entries, scans live bodies for untracked turrets and finds their owners, renumbers slots
 * per owner, and then mounts and places every entry again. Mounting turns off the turret's motor,
 * facing control and colliders, freezes its rigidbody and shrinks it. It records what it switched
 * off so Restore can undo it when the owner or the turret dies. The shared _attached list carries
 * this state between frames, and Attached exposes the same list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ObraRen
{
    // 「移动炮台」（R 技能，EngiWalkerTurretBody）本来会在地上自己走。
    // 这里把它改成「肩挂炮台」：
    //   · 第 1 台挂在工程师一侧肩上，第 2 台挂在另一侧；
    //   · 溶菌电池多出来的第三台挂在工程师背后。
    //
    // 做法：
    //   1. 炮台停用它自己的移动：关掉 CharacterMotor，刚体设为 isKinematic，关掉碰撞体；
    //      断开 CharacterDirection 的朝向控制，否则挂上去之后炮台会一直扭头。
    //   2. 每帧把它钉在工程师肩上（body 根节点 + 右向 × 偏移），朝向跟工程师走，并横躺。
    //   3. 槽位由它在主人名下的顺序推出来（第 1 台、第 2 台、背后第 3 台）。
    //
    // 归属判定：
    //   · 优先沿用原版 AIOwnership（炮台被召唤出来时记下的主人 master）；
    //   · 兜底：找半径内最近的同队工程师主体。
    internal static class EngineerShoulderTurrets
    {
        private const string TurretBodyName = "EngiWalkerTurretBody";
        private const string EngineerBodyName = "EngiBody";

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _sideOffset;
        private static ConfigEntry<float> _heightOffset;
        private static ConfigEntry<float> _tiltAngle;
        private static ConfigEntry<float> _forwardOffset;
        private static ConfigEntry<float> _scale;
        private static ConfigEntry<float> _fallbackRadius;
        private static ConfigEntry<float> _backDistance;
        private static ConfigEntry<float> _backHeight;
        private static ConfigEntry<float> _backYaw;
        private static ConfigEntry<float> _backTilt;

        // 槽位：第 1 台、第 2 台、背后第 3 台。
        private const int SlotLeft = 0;
        /// <summary>
        /// Slot 2 is the back position. In Follow, slot 0 gets the positive side offset and every
        /// other slot value falls to the negative side.
        /// </summary>
        private const int SlotBack = 2;

        /// <summary>
        /// Live mount records shared across frames. Prune removes entries, ScanForNew appends them,
        /// and AssignSlots numbers them in list order, so turrets tracked earlier get lower slots.
        /// </summary>
        private static readonly List<Attachment> _attached = new List<Attachment>();
        /// <summary>
        /// Scratch maps for AssignSlots, cleared at the start of every call. One holds how many
        /// turrets each owner has been handed so far; the other holds that owner's target count.
        /// </summary>
        private static readonly Dictionary<CharacterBody, int> _slotCounter = new Dictionary<CharacterBody, int>();
        private static readonly Dictionary<CharacterBody, int> _slotCap = new Dictionary<CharacterBody, int>();

        /// <summary>
        /// Shared empty array used as the default and reset value of Attachment.disabledColliders,
        /// so Restore can loop over it without a null check.
        /// </summary>
        private static readonly Collider[] EmptyColliders = new Collider[0];

        /// <summary>
        /// Set once both catalog lookups succeed; after that the indices are never looked up again.
        /// </summary>
        private static bool _indicesResolved;
        private static BodyIndex _turretBodyIndex;
        private static BodyIndex _engineerBodyIndex;

        // AIOwnership.ownerMaster —— 炮台召唤者的 master，借不到就走最近工程师兜底。
        private static Type _aiOwnershipType;
        /// <summary>
        /// Both stay null if the reflection lookup in Init finds nothing or throws. In that case
        /// FindOwnerByAiOwnership returns null and the nearest-engineer search decides.
        /// </summary>
        private static FieldInfo _aiOwnerMasterField;

        /// <summary>
        /// Each flag limits its message to the first time it happens in the session.
        /// </summary>
        private static bool _catalogLogged;
        private static bool _firstAttachLogged;
        private static bool _failedLogged;

        /// <summary>
        /// Returns the live list itself, so callers see and can change the same records that Tick
        /// works on.
        /// </summary>
        internal static List<Attachment> Attached => _attached;

        /// <summary>
        /// Binds the config entries and looks up the ownership type by name. Until this runs, every
        /// getter below falls back to its hard-coded default.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind("特殊技能.移动炮台", "ShoulderMount", true,
                "替代 R「移动炮台」生成的炮台是否吸附在工程师的两肩上（true），而不是在地上自由行走（false）。");
            _sideOffset = config.Bind("特殊技能.移动炮台", "SideOffset", 0.85f,
                "肩部横向偏移：炮台中心离工程师中轴左右各多远。炮台是横躺的（长 2.0 × 缩放 0.5 = 1.0），中心离中轴太近的话内侧会插进工程师身体里（工程师半径 0.5）。");
            _heightOffset = config.Bind("特殊技能.移动炮台", "HeightOffset", 0.5f,
                "肩部高度：以工程师身体根节点（胶囊中心，脚底往上约 0.91）为 0 点往上多少。0 = 和身体中心齐平（约胸口），1.5 = 头顶上方。");
            _tiltAngle = config.Bind("特殊技能.移动炮台", "TiltAngle", 90f,
                "炮台的侧翻角度（度）：绕它自己的前后轴翻转，让炮台横躺在肩上、头顶朝外，而不是竖直站在地上。0 = 站着（原版），90 = 完全横躺（右肩的向右倒、左肩的向左倒）。");
            _forwardOffset = config.Bind("特殊技能.移动炮台", "ForwardOffset", 0f,
                "肩部前后偏移：正数朝工程师正面，负数朝背面。");
            _scale = config.Bind("特殊技能.移动炮台", "Scale", 0.5f,
                "炮台缩放：1 = 原版大小（比工程师还高，架在肩上会很夸张）。");
            _fallbackRadius = config.Bind("特殊技能.移动炮台", "OwnerSearchRadius", 12f,
                "兜底归属判定半径（米）：读不到 AIOwnership 时（例如联机客户端），在这个半径内找最近的工程师当主人。小于 0 = 不做兜底。");

            _backDistance = config.Bind("特殊技能.移动炮台", "BackDistance", 0.7f,
                "溶菌电池多出来的第三台炮台：挂在工程师背后多远（米）。");
            _backHeight = config.Bind("特殊技能.移动炮台", "BackHeight", 0.6f,
                "溶菌电池多出来的第三台炮台：高度（同 HeightOffset，以身体根节点为 0）。");
            _backYaw = config.Bind("特殊技能.移动炮台", "BackYaw", 90f,
                "溶菌电池多出来的第三台炮台：绕竖直轴转多少度。90 = 垂直于角色朝向横在背上。");
            _backTilt = config.Bind("特殊技能.移动炮台", "BackTilt", -90f,
                "溶菌电池多出来的第三台炮台：横躺时的倒向（头朝哪边）。\n-90 = 头顶朝角色后方（默认，和肩上两台「头朝外侧」一致）；\n90 = 头顶朝角色前方；0 = 不横躺、竖直站着。");

            try
            {
                // A type or field that cannot be found leaves the reflection fields null; only a
                // thrown exception reaches the catch below.
                _aiOwnershipType = AccessTools.TypeByName("RoR2.CharacterAI.AIOwnership");
                if (_aiOwnershipType != null)
                    _aiOwnerMasterField = AccessTools.Field(_aiOwnershipType, "ownerMaster");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "移动炮台：取 AIOwnership 类型失败（只影响归属判定精度）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        internal static string Summary()
        {
            if (!Enabled)
                return " [移动炮台:原样在地上走]";

            // Numbers use the "0.##" format, so the default side offset prints as 0.85 and a
            // height of 0.5 prints as 0.5.
            return " [移动炮台:吸附双肩 侧" + Side.ToString("0.##") + " 高" + Height.ToString("0.##") + " 缩放" + Scale.ToString("0.##") + "]";
        }

        // ========================= 配置取值 =========================

        private static bool Enabled => _enabled == null || _enabled.Value;
        private static float Side => _sideOffset != null ? _sideOffset.Value : 0.85f;
        private static float Height => _heightOffset != null ? _heightOffset.Value : 0.5f;
        private static float Tilt => _tiltAngle != null ? _tiltAngle.Value : 90f;
        private static float Forward => _forwardOffset != null ? _forwardOffset.Value : 0f;
        /// <summary>
        /// Clamped to at least 0.05 so a zero or negative setting cannot collapse or mirror the
        /// turret; a configured -1 becomes 0.05.
        /// </summary>
        private static float Scale => _scale != null ? Mathf.Max(0.05f, _scale.Value) : 0.5f;
        /// <summary>
        /// A negative value turns off the proximity fallback entirely (see FindNearestEngineer).
        /// </summary>
        private static float FallbackRadius => _fallbackRadius != null ? _fallbackRadius.Value : 12f;

        private static float BackDistance => _backDistance != null ? _backDistance.Value : 0.7f;
        private static float BackHeight => _backHeight != null ? _backHeight.Value : 0.6f;
        private static float BackYaw => _backYaw != null ? _backYaw.Value : 90f;
        private static float BackTilt => _backTilt != null ? _backTilt.Value : -90f;

        // ========================= 主入口 =========================

        // 每帧由插件的 Update 调用。
        internal static void Tick()
        {
            // When disabled, nothing is touched, including turrets already mounted; they keep
            // whatever state the last enabled frame left them in.
            if (!Enabled)
                return;

            try
            {
                // Turret and engineer indices are unknown until the catalog has both bodies, so
                // the whole tick is skipped until then.
                if (!ResolveBodyIndices())
                    return;

                // Order matters. Stale entries are dropped first so AssignSlots numbers only the
                // survivors, and slots are assigned before UpdateAll places turrets by slot.
                Prune();
                ScanForNew();
                AssignSlots();
                UpdateAll();
            }
            catch (Exception e)
            {
                // Only the first exception is logged. The rest of that frame's work is skipped,
                // and the next Tick starts over.
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "移动炮台：肩挂逻辑异常（已忽略本帧）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static bool ResolveBodyIndices()
        {
            if (_indicesResolved)
                return true;

            BodyIndex turret = BodyCatalog.FindBodyIndex(TurretBodyName);
            BodyIndex engineer = BodyCatalog.FindBodyIndex(EngineerBodyName);
            // BodyIndex.None means the catalog does not have that body yet. Nothing is cached, so
            // the next call tries again.
            if (turret == BodyIndex.None || engineer == BodyIndex.None)
                return false;

            _turretBodyIndex = turret;
            _engineerBodyIndex = engineer;
            _indicesResolved = true;

            if (!_catalogLogged)
            {
                _catalogLogged = true;
                Log(LogLevel.Info, "移动炮台：bodyIndex 已解析 —— EngiWalkerTurretBody=" + turret + "，EngiBody=" + engineer);
            }

            return true;
        }

        // 清掉已经不该挂着的条目：炮台没了 / 主人没了 / 炮台死了。
        private static void Prune()
        {
            for (int i = _attached.Count - 1; i >= 0; i--)
            {
                Attachment attachment = _attached[i];
                // A destroyed turret compares equal to null under Unity's object equality, so
                // there is nothing to restore and the entry is simply dropped.
                if (attachment.turret == null)
                {
                    _attached.RemoveAt(i);
                    continue;
                }

                // A missing or dead owner releases the turret; Restore turns its motor, rigidbody
                // physics and colliders back on before the entry is dropped.
                if (attachment.owner == null || attachment.owner.healthComponent == null || !attachment.owner.healthComponent.alive)
                {
                    Restore(attachment);
                    _attached.RemoveAt(i);
                    continue;
                }

                // A turret without a HealthComponent is treated as alive and stays mounted.
                HealthComponent turretHealth = attachment.turret.healthComponent;
                if (turretHealth != null && !turretHealth.alive)
                {
                    Restore(attachment);
                    _attached.RemoveAt(i);
                }
            }
        }

        // 按主人分配槽位：每名工程师名下的炮台按顺序取 0、1、2…，对该主人的目标台数取模。
        private static void AssignSlots()
        {
            // The target count is fetched once per owner per call. The counter then hands out 0,
            // 1, 2 in list order, wrapped by that count. With a cap of 2 and three turrets the
            // slots are 0, 1, 0; with a cap of 3 they are 0, 1, 2.
            Dictionary<CharacterBody, int> counter = _slotCounter;
            Dictionary<CharacterBody, int> desiredCount = _slotCap;
            desiredCount.Clear();
            counter.Clear();

            for (int i = 0; i < _attached.Count; i++)
            {
                Attachment attachment = _attached[i];
                if (attachment.owner == null)
                    continue;

                int cap;
                if (!desiredCount.TryGetValue(attachment.owner, out cap))
                {
                    cap = EngineerLysateCell.TargetCount(attachment.owner);
                    desiredCount[attachment.owner] = cap;
                }

                int used;
                if (!counter.TryGetValue(attachment.owner, out used))
                    used = 0;

                // Mathf.Max keeps a zero or negative cap from causing a modulo by zero; with a cap
                // of 0, every turret of that owner gets slot 0.
                attachment.slot = used % Mathf.Max(1, cap);
                counter[attachment.owner] = used + 1;
            }
        }

        private static void UpdateAll()
        {
            for (int i = 0; i < _attached.Count; i++)
            {
                Attachment attachment = _attached[i];

                // A rigidbody that is no longer kinematic triggers a full Mount again, which also
                // turns the motor and colliders back off.
                Rigidbody body = attachment.turret.GetComponent<Rigidbody>();
                if (body != null && !body.isKinematic)
                    Mount(attachment);

                // Facing control is checked every frame and switched off again if it came back on;
                // otherwise it would fight the rotation that Follow writes.
                CharacterDirection direction = attachment.turret.GetComponent<CharacterDirection>();
                if (direction != null && direction.enabled)
                {
                    direction.enabled = false;
                    attachment.disabledDirection = direction;
                }

                // Position and rotation are written every frame because, while mounted, the
                // turret's motor is off and its body is kinematic.
                Follow(attachment);
            }
        }

        // 把某台炮台从肩挂表里丢掉，不做恢复。
        internal static void Forget(CharacterBody turret)
        {
            if (turret == null)
                return;

            // Every entry for this exact body is removed, matched by reference. Its disabled
            // components and scale are left as they are.
            for (int i = _attached.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_attached[i].turret, turret))
                    _attached.RemoveAt(i);
            }
        }

        // ========================= 找新炮台 =========================

        // 扫场上新冒出来的移动炮台：归属判定 → 立刻记表 → 立刻卡到肩上。
        private static void ScanForNew()
        {
            // Collects this frame's additions so only they get the immediate Mount and Follow
            // below.
            List<Attachment> newly = new List<Attachment>();

            IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
                return;

            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody turret = bodies[i];
                // Only walker turret bodies are considered, matched by body index.
                if (turret == null || turret.bodyIndex != _turretBodyIndex)
                    continue;

                // IsTracked is a linear scan of _attached, so each frame costs roughly bodies ×
                // tracked entries.
                if (IsTracked(turret))
                    continue;

                // 别的玩家召出来的炮台留在地上走它自己的 AI。
                if (EngineerTurretPair.IsForeignTurret(turret))
                    continue;

                // The pairing module's answer is used first, and FindOwner only when that returns
                // null. A turret with no owner found is not recorded and is checked again next
                // frame.
                CharacterBody owner = EngineerTurretPair.PlayerOwnerOf(turret) ?? FindOwner(turret);
                if (owner == null)
                    continue;

                Attachment attachment = new Attachment();
                attachment.turret = turret;
                attachment.owner = owner;
                // -1 is a placeholder; AssignSlots below replaces it before Mount or Follow reads
                // it.
                attachment.slot = -1;
                _attached.Add(attachment);
                newly.Add(attachment);
            }

            if (newly.Count == 0)
                return;

            // Slots are assigned first so a new turret lands in its real slot in the same frame it
            // is found. Tick runs AssignSlots again afterwards with the same result.
            AssignSlots();
            for (int n = 0; n < newly.Count; n++)
            {
                Attachment attachment = newly[n];
                Mount(attachment);
                Follow(attachment);

                if (!_firstAttachLogged)
                {
                    _firstAttachLogged = true;
                    Log(LogLevel.Info, "移动炮台：已把炮台吸到工程师肩上（槽位 " + attachment.slot + "，横向 " + Side.ToString("0.##")
                        + " / 高度 " + Height.ToString("0.##") + " / 前后 " + Forward.ToString("0.##")
                        + " / 侧翻 " + Tilt.ToString("0") + "，缩放 " + Scale.ToString("0.##") + "）。");
                }
                else
                {
                    Log(LogLevel.Debug, "移动炮台：新炮台挂到槽位 " + attachment.slot + "。");
                }
            }
        }

        private static bool IsTracked(CharacterBody turret)
        {
            for (int i = 0; i < _attached.Count; i++)
            {
                if (ReferenceEquals(_attached[i].turret, turret))
                    return true;
            }
            return false;
        }

        // ========================= 肩挂 =========================

        // 不再移动：关掉 CharacterMotor，刚体设为 kinematic，断开朝向控制，关掉碰撞体，再缩放。
        private static void Mount(Attachment a)
        {
            // This can run more than once per turret, because UpdateAll repeats it. Each run
            // replaces disabledColliders with what that run switched off, and Restore re-enables
            // every collider on the object anyway.
            CharacterBody turret = a.turret;

            CharacterMotor motor = turret.GetComponent<CharacterMotor>();
            if (motor != null)
                motor.enabled = false;

            Rigidbody body = turret.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Velocity is cleared before the body turns kinematic; after that, only the
                // transform writes in Follow move it.
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }

            CharacterDirection direction = turret.GetComponent<CharacterDirection>();
            if (direction != null && direction.enabled)
            {
                direction.enabled = false;
                a.disabledDirection = direction;
            }

            // 身体碰撞体在肩挂期间一律关掉，免得和工程师互相顶。
            Collider[] colliders = turret.GetComponents<Collider>();
            // Only colliders that were enabled are recorded, so the first pass in Restore
            // re-enables exactly those.
            if (colliders != null && colliders.Length > 0)
            {
                List<Collider> disabled = new List<Collider>();
                for (int k = 0; k < colliders.Length; k++)
                {
                    Collider c = colliders[k];
                    if (c != null && c.enabled)
                    {
                        c.enabled = false;
                        disabled.Add(c);
                    }
                }
                a.disabledColliders = disabled.ToArray();
            }

            // Applies uniform scale from config; at the default 0.5 the turret is half size.
            // Restore resets it to Vector3.one, not to any earlier scale.
            turret.transform.localScale = Vector3.one * Scale;
        }

        // 挂到 owner 的肩上（或背后），朝向跟随工程师水平朝向。
        private static void Follow(Attachment a)
        {
            CharacterBody owner = a.owner;

            // The owner's facing comes from its CharacterDirection when it has one, otherwise from
            // its transform.
            Vector3 forward = owner.characterDirection != null
                ? owner.characterDirection.forward
                : owner.transform.forward;
            // Flattened to the ground plane. If less than 0.01 of length remains (for example when
            // facing straight up), world forward is used instead.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.forward;
            else
                forward.Normalize();

            // Vector3.up × forward = 工程师的右方。
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            // A rotation facing the owner's flattened forward with world up kept as up; both
            // placements build on it.
            Quaternion ownerRotation = Quaternion.LookRotation(forward, Vector3.up);

            // 第三台（溶菌电池）：挂在背后并横躺，朝向由配置调（BackYaw/BackTilt）。
            if (a.slot == SlotBack)
            {
                // With defaults, the back turret sits 0.6 above the owner's root and 0.7 behind
                // it. The rotation applies BackYaw about the vertical first, then BackTilt about
                // the resulting local forward axis.
                a.turret.transform.position = owner.transform.position + Vector3.up * BackHeight - forward * BackDistance;
                a.turret.transform.rotation = ownerRotation * Quaternion.AngleAxis(BackYaw, Vector3.up) * Quaternion.AngleAxis(BackTilt, Vector3.forward);
                return;
            }

            // Slot 0 is pushed along +right and any other non-back slot along -right. With
            // defaults, slot 0 sits at root + (0, 0.5, 0) + right × 0.85 and slot 1 at root + (0,
            // 0.5, 0) + right × -0.85, with no forward shift.
            float offsetSide = a.slot == SlotLeft ? Side : -Side;

            a.turret.transform.position = owner.transform.position + Vector3.up * Height + right * offsetSide + forward * Forward;

            // 两侧各自朝外倒。
            float tilt = a.slot == SlotLeft ? -Tilt : Tilt;
            // The tilt is a roll about the turret's own forward axis, applied after the owner
            // rotation. Slot 0 gets -Tilt and the other side +Tilt, so at the default 90 the two
            // roll in opposite directions.
            a.turret.transform.rotation = ownerRotation * Quaternion.AngleAxis(tilt, Vector3.forward);
        }

        // ========================= 松绑 / 恢复 =========================

        private static void Restore(Attachment a)
        {
            // Undoes Mount and is called from Prune before an entry is dropped. A null turret
            // means the object is already gone, so nothing is touched.
            CharacterBody turret = a.turret;
            if (turret == null)
                return;

            // First re-enables the colliders that Mount recorded, then clears the record so a
            // repeated Restore does nothing more for them.
            for (int i = 0; i < a.disabledColliders.Length; i++)
            {
                if (a.disabledColliders[i] != null)
                    a.disabledColliders[i].enabled = true;
            }
            a.disabledColliders = EmptyColliders;

            if (a.disabledDirection != null)
            {
                a.disabledDirection.enabled = true;
                a.disabledDirection = null;
            }

            // Scale and motor are reset to fixed values, not to values saved at mount time.
            turret.transform.localScale = Vector3.one;

            CharacterMotor motor = turret.GetComponent<CharacterMotor>();
            if (motor != null)
                motor.enabled = true;

            // The rigidbody is set back to non-kinematic whether or not Mount changed it.
            Rigidbody body = turret.GetComponent<Rigidbody>();
            if (body != null)
                body.isKinematic = false;

            // Finally, every collider on the object is enabled, including any that were already
            // disabled before mounting.
            Collider[] colliders = turret.GetComponents<Collider>();
            if (colliders != null)
            {
                for (int k = 0; k < colliders.Length; k++)
                {
                    if (colliders[k] != null)
                        colliders[k].enabled = true;
                }
            }
        }

        // ========================= 归属判定 =========================

        private static CharacterBody FindOwner(CharacterBody turret)
        {
            // Reflection-based ownership is tried first, proximity second.
            CharacterBody owner = FindOwnerByAiOwnership(turret);
            if (owner == null)
                owner = FindNearestEngineer(turret);

            // A dead owner is rejected outright, so the turret stays untracked and ScanForNew
            // tries it again on later frames.
            if (owner != null && owner.healthComponent != null && !owner.healthComponent.alive)
                return null;

            return owner;
        }

        private static CharacterBody FindOwnerByAiOwnership(CharacterBody turret)
        {
            // Needs both reflected members and a master on the turret; if any piece is missing,
            // the result is null.
            if (_aiOwnershipType == null || _aiOwnerMasterField == null || turret.master == null)
                return null;

            Component ownership = turret.master.GetComponent(_aiOwnershipType);
            if (ownership == null)
                return null;

            CharacterMaster ownerMaster = _aiOwnerMasterField.GetValue(ownership) as CharacterMaster;
            if (ownerMaster == null)
                return null;

            // The recorded owner counts only if its current body is an engineer body; otherwise
            // this returns null and the caller falls back to proximity.
            CharacterBody ownerBody = ownerMaster.GetBody();
            if (ownerBody == null || ownerBody.bodyIndex != _engineerBodyIndex)
                return null;

            return ownerBody;
        }

        // 兜底：半径内最近的同队工程师。
        private static CharacterBody FindNearestEngineer(CharacterBody turret)
        {
            float radius = FallbackRadius;
            if (radius < 0f)
                return null;

            IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
                return null;

            // A turret without a team component is matched as Neutral.
            TeamIndex team = turret.teamComponent != null ? turret.teamComponent.teamIndex : TeamIndex.Neutral;
            Vector3 position = turret.transform.position;
            CharacterBody nearest = null;
            // Distances are compared squared, and starting best at radius² limits matches to the
            // radius. With the default 12 m, best starts at 144, and an engineer 5 m away (25) is
            // accepted.
            float best = radius * radius;

            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody candidate = bodies[i];
                if (candidate == null || candidate.bodyIndex != _engineerBodyIndex)
                    continue;

                // Candidates without a team component skip the team check and can match any
                // turret.
                if (candidate.teamComponent != null && candidate.teamComponent.teamIndex != team)
                    continue;

                float distance = (candidate.transform.position - position).sqrMagnitude;
                // Because of <=, a later body in the list wins a tie, and a radius of 0 still
                // matches an engineer at exactly the same position.
                if (distance <= best)
                {
                    best = distance;
                    nearest = candidate;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Messages are dropped when Init has not supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }

        internal sealed class Attachment
        {
            public CharacterBody turret;
            public CharacterBody owner;
            /// <summary>
            /// Stays -1 until first assigned; 0 and 1 are the two shoulder sides and 2 is the back.
            /// </summary>
            public int slot;
            /// <summary>
            /// What Mount switched off, kept so Restore can turn these back on.
            /// </summary>
            public CharacterDirection disabledDirection;
            public Collider[] disabledColliders = EmptyColliders;
        }
    }
}
