/*
 * Draws a predicted flight path and landing ring while the grenade is held. DrawAimArc builds a
 * launch velocity from the aim direction plus PitchBonus and LaunchSpeed from
 * CommandoGrenadeTweaks. DrawArc then samples the ballistic path every 0.03 s up to the fuse time,
 * linecasting between samples and stopping at the first world or entity hit that isn't the caster.
 * The visuals are borrowed from a game throwable aim state: ResolvePrefabs reads arc and endpoint
 * prefabs from Toolbot.AimGrenade or another AimThrowableBaseAimOnly subclass. The instances are
 * created once, updated every draw and destroyed by ClearPreview. The ring is scaled to the
 * grenade's blast radius, using a radius measured from the prefab itself.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace SparkleCommandoTweaks
{
    internal static class CommandoGrenadeTrajectory
    {
        private const string Section = "Special.碎片击伤手雷";

        /// <summary>
        /// 120 samples of 0.03 s cover 3.6 s of flight; a longer fuse ends the drawn line at 3.6 s,
        /// while the no-hit endpoint is still computed at the full fuse time.
        /// </summary>
        private const float SampleStep = 0.03f;

        private const int MaxSamples = 120;

        /// <summary>
        /// Final shrink of the ring to 92% of its computed scale.
        /// </summary>
        private const float EndpointTrim = 0.92f;

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;

        private static int _resolveAttempts;
        private static GameObject _arcPrefab;
        private static GameObject _endpointPrefab;
        private static bool _loggedComponents;
        private static bool _loggedEndpointSize;
        private static int _logCount;
        private static int _diagCount;

        /// <summary>
        /// Read lazily from the grenade prefab; values at or below 0.01 mean not yet read.
        /// </summary>
        private static float _blastRadius;

        private static GameObject _aimArc;
        private static GameObject _aimEndpoint;
        /// <summary>
        /// Set once the ring's own radius has been measured; until then, retries happen at
        /// _measureAt.
        /// </summary>
        private static bool _endpointMeasured;
        private static float _measureAt;
        private static Vector3 _endpointBaseScale = Vector3.one;
        private static float _endpointBaseRadius;
        private static float _endpointScale = 1f;

        /// <summary>
        /// Used whenever LaunchSpeed is 1 or less.
        /// </summary>
        private const float FallbackSpeed = 50f;

        internal static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "TrajectoryPreview", true,
                "按住 R 瞄准时显示抛物线落点预测（复用原版 MUL-T M2 的弧线与落点圈）。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return "";
            return " + 手雷长按落点预测";
        }

        internal static void DrawAimArc(CharacterBody caster)
        {
            // With the preview off, any visuals already shown are removed; hold-to-aim itself
            // keeps working.
            if (!IsEnabled) { ClearPreview(); return; }
            if (caster == null || caster.inputBank == null) return;

            Vector3 direction = caster.inputBank.aimDirection;
            float pitch = CommandoGrenadeTweaks.PitchBonus;
            // Pitch rotates the aim about the horizontal axis perpendicular to it; when aiming
            // straight up or down that axis is near zero and the bonus is skipped.
            if (Mathf.Abs(pitch) > 0.01f)
            {
                Vector3 pitchAxis = Vector3.Cross(Vector3.up, direction);
                if (pitchAxis.sqrMagnitude > 0.0001f)
                    direction = Quaternion.AngleAxis(pitch, pitchAxis.normalized) * direction;
            }

            // The path starts 1.1 m ahead of the aim origin along the adjusted direction.
            Vector3 origin = caster.inputBank.aimOrigin + direction * 1.1f;

            float speed = CommandoGrenadeTweaks.LaunchSpeed;
            if (speed <= 1f) speed = FallbackSpeed;

            DrawArc(origin, direction * speed, caster.gameObject);
        }

        internal static void ClearPreview()
        {
            if (_aimArc != null)
            {
                UnityEngine.Object.Destroy(_aimArc);
                _aimArc = null;
            }
            if (_aimEndpoint != null)
            {
                UnityEngine.Object.Destroy(_aimEndpoint);
                _aimEndpoint = null;
            }
        }

        private static void DrawArc(Vector3 origin, Vector3 velocity, GameObject ignore)
        {
            float gravity = Physics.gravity.y;
            if (!ResolvePrefabs()) return;

            float fuse = CommandoGrenadeTweaks.DetonationTime;
            // Example: a 1.5 s fuse gives ceil(1.5 / 0.03) = 50 segments; a 4 s fuse gives 134,
            // capped to 120.
            int maxIndex = Mathf.CeilToInt(fuse / SampleStep);
            if (maxIndex > MaxSamples) maxIndex = MaxSamples;

            List<Vector3> vertices = new List<Vector3>(maxIndex + 1);
            vertices.Add(origin);

            Vector3 previous = origin;
            // No-hit default: the position at fuse time, marked with an upward normal.
            Vector3 hitPoint = Trajectory.CalculatePositionAtTime(origin, velocity, fuse, gravity);
            Vector3 hitNormal = Vector3.up;
            bool hitSomething = false;

            // Only world and entityPrecise layers are traced, and triggers are ignored.
            int traceMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            for (int i = 1; i <= maxIndex; i++)
            {
                float t = i * SampleStep;
                Vector3 point = Trajectory.CalculatePositionAtTime(origin, velocity, t, gravity);

                RaycastHit hit;
                // Each segment between consecutive samples is linecast; a hit on the caster's own
                // hierarchy counts as no hit, and that segment's end point is kept.
                if (Physics.Linecast(previous, point, out hit, traceMask, QueryTriggerInteraction.Ignore) &&
                    hit.collider != null && !IsSelf(hit.collider, ignore))
                {
                    hitPoint = hit.point;
                    hitNormal = hit.normal;
                    hitSomething = true;
                    vertices.Add(hit.point);
                    break;
                }

                vertices.Add(point);
                previous = point;
            }

            // The returned instances are stored and passed back next frame, so each prefab is
            // instantiated only once per aim.
            _aimArc = ApplyArcVisual(_aimArc, vertices.ToArray());
            _aimEndpoint = ApplyEndpointVisual(_aimEndpoint, hitPoint, hitNormal);

            // Only the first 3 draws in a session are logged.
            if (_logCount < 3)
            {
                _logCount++;
                Log(LogLevel.Info, "手雷落点预测：速度 " + velocity.magnitude.ToString("0.##") +
                    " m/s，重力 " + gravity.ToString("0.##") + "，引信 " + fuse.ToString("0.##") +
                    " 秒" + (hitSomething ? "，已碰到敌人/地形，爆炸中心 " : "，未触碰，引信点 ") +
                    hitPoint.ToString() + "，采样 " + vertices.Count + " 点");
            }
        }

        private static GameObject ApplyArcVisual(GameObject arc, Vector3[] vertices)
        {
            // Null when only the endpoint prefab was found, since ResolvePrefabs succeeds with
            // either prefab.
            if (_arcPrefab == null) return null;

            if (arc == null)
            {
                arc = UnityEngine.Object.Instantiate(_arcPrefab);
                // Placed at the origin because ApplyArcPoints switches the line to world-space
                // positions.
                arc.transform.position = Vector3.zero;
                LogArcComponents(arc);
            }

            ApplyArcPoints(arc, vertices);
            return arc;
        }

        private static GameObject ApplyEndpointVisual(GameObject endpoint, Vector3 hitPoint, Vector3 hitNormal)
        {
            if (_endpointPrefab == null) return null;

            if (endpoint == null)
            {
                endpoint = UnityEngine.Object.Instantiate(_endpointPrefab);
                endpoint.transform.position = Vector3.zero;
                endpoint.transform.rotation = Quaternion.identity;
                // The base scale comes from the fresh instance, before any scaling below is
                // applied.
                _endpointBaseScale = endpoint.transform.localScale;
                // Measures right away, and again 0.4 s later if the renderers reported no size on
                // the first try.
                _measureAt = Time.time + 0.4f;
                if (!_endpointMeasured) TryMeasureEndpoint(endpoint);
            }
            if (!_endpointMeasured && Time.time >= _measureAt) TryMeasureEndpoint(endpoint);

            float scale = 1f;
            // Example: blast radius 8 m and measured base radius 2 m give 4, times an endpoint
            // scale of 1, times 0.92 = 3.68; while unmeasured, the scale is just 0.92 times any
            // endpoint scale.
            if (_endpointBaseRadius > 0.01f) scale = BlastRadius / _endpointBaseRadius;
            if (!Mathf.Approximately(_endpointScale, 0f)) scale *= _endpointScale;
            scale *= EndpointTrim;

            // Points the ring's forward axis along the surface normal at the impact point.
            endpoint.transform.SetPositionAndRotation(hitPoint, Util.QuaternionSafeLookRotation(hitNormal));
            endpoint.transform.localScale = _endpointBaseScale * scale;

            if (!_loggedEndpointSize)
            {
                _loggedEndpointSize = true;
                Log(LogLevel.Info, "手雷落点预测：落点圈按爆炸半径 " + BlastRadius.ToString("0.##") + " 米缩放 ×" + scale.ToString("0.##"));
            }
            return endpoint;
        }

        private static void TryMeasureEndpoint(GameObject endpoint)
        {
            Vector3 position = endpoint.transform.position;
            Quaternion rotation = endpoint.transform.rotation;
            Vector3 scale = endpoint.transform.localScale;

            // Resets the pose to the origin, identity rotation and base scale so renderer world
            // bounds show the prefab's own size; the pose is restored right after.
            endpoint.transform.position = Vector3.zero;
            endpoint.transform.rotation = Quaternion.identity;
            endpoint.transform.localScale = _endpointBaseScale;

            float radius = MeasureRadius(endpoint);

            endpoint.transform.SetPositionAndRotation(position, rotation);
            endpoint.transform.localScale = scale;

            if (radius <= 0.01f)
            {
                // A size of 0.01 or less counts as a failure and schedules a retry 0.2 s later.
                _measureAt = Time.time + 0.2f;
                return;
            }

            _endpointMeasured = true;
            _endpointBaseRadius = radius;
            Log(LogLevel.Info, "手雷落点预测：落点圈原半径 " + radius.ToString("0.##") + " 米（组件 = " + ComponentNames(endpoint) + "）");
        }

        private static bool IsSelf(Collider collider, GameObject ignore)
        {
            // Walks up the collider's parents, so child colliders of the caster also count as
            // self.
            if (ignore == null || collider == null) return false;
            Transform t = collider.transform;
            while (t != null)
            {
                if (t.gameObject == ignore) return true;
                t = t.parent;
            }
            return false;
        }

        private static float BlastRadius
        {
            get
            {
                if (_blastRadius <= 0.01f)
                {
                    GameObject prefab = CommandoGrenadeTweaks.GrenadePrefab;
                    if (prefab != null)
                    {
                        ProjectileImpactExplosion explosion = prefab.GetComponent<ProjectileImpactExplosion>();
                        if (explosion != null) _blastRadius = explosion.blastRadius;
                    }
                }
                // Falls back to 8 m while the grenade prefab or its explosion component is
                // unavailable.
                return _blastRadius > 0.01f ? _blastRadius : 8f;
            }
        }

        private static float MeasureRadius(GameObject go)
        {
            float max = 0f;
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                Bounds b = r.bounds;
                // Horizontal radius: the XZ distance of each bounds center from the origin plus
                // its larger horizontal extent; this holds because the caller has moved the object
                // to the origin.
                float center = new Vector2(b.center.x, b.center.z).magnitude;
                max = Mathf.Max(max, center + Mathf.Max(b.extents.x, b.extents.z));
            }
            if (max > 0.01f) return max;

            // If no renderer had a size, local mesh extents times lossy scale are used instead.
            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter f = filters[i];
                if (f == null || f.sharedMesh == null) continue;
                Vector3 e = f.sharedMesh.bounds.extents;
                Vector3 s = f.transform.lossyScale;
                max = Mathf.Max(max, Mathf.Max(Mathf.Abs(e.x * s.x), Mathf.Abs(e.z * s.z)));
            }
            return max;
        }

        private static void ApplyArcPoints(GameObject arc, Vector3[] vertices)
        {
            LineRenderer line = arc.GetComponent<LineRenderer>();
            if (line == null) line = arc.GetComponentInChildren<LineRenderer>(true);
            if (line == null)
            {
                Log(LogLevel.Warning, "手雷落点预测：弧线预制体里没有 LineRenderer，本次只显示落点圈。");
                return;
            }

            // Components named Tracer or AimArcVisualizer are disabled on every call, leaving the
            // line to show only the vertices set here.
            foreach (MonoBehaviour mb in arc.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string name = mb.GetType().Name;
                if (name == "Tracer" || name == "AimArcVisualizer") mb.enabled = false;
            }

            line.useWorldSpace = true;
            line.positionCount = vertices.Length;
            line.SetPositions(vertices);
            line.enabled = true;
            line.gameObject.SetActive(true);
        }

        private static void LogArcComponents(GameObject arc)
        {
            if (_loggedComponents) return;
            _loggedComponents = true;
            Log(LogLevel.Info, "手雷落点预测：弧线预制体组件 = " + ComponentNames(arc));
        }

        private static string ComponentNames(GameObject go)
        {
            List<string> names = new List<string>();
            Component[] components = go.GetComponentsInChildren<Component>(true);
            // Lists at most 24 components to keep the log line short.
            for (int i = 0; i < components.Length && i < 24; i++)
            {
                if (components[i] != null) names.Add(components[i].GetType().Name);
            }
            return string.Join(", ", names.ToArray());
        }

        private static bool ResolvePrefabs()
        {
            // Once either prefab is cached, every later call succeeds at once.
            if (_arcPrefab != null || _endpointPrefab != null) return true;
            // Gives up after 3 failed attempts; later calls emit at most 8 diagnostic lines in
            // total.
            if (_resolveAttempts >= 3)
            {
                Diag("弧线预制体解析已放弃（此前 3 次都失败）");
                return false;
            }
            _resolveAttempts++;

            if (TryStatePrefabs(typeof(EntityStates.Toolbot.AimGrenade))) return true;

            Type[] types;
            try
            {
                types = typeof(EntityStates.AimThrowableBaseAimOnly).Assembly.GetTypes();
            }
            catch (Exception)
            {
                return false;
            }

            int tried = 0;
            for (int i = 0; i < types.Length; i++)
            {
                Type t = types[i];
                if (!typeof(EntityStates.AimThrowableBaseAimOnly).IsAssignableFrom(t) || t.IsAbstract) continue;
                if (t == typeof(EntityStates.Toolbot.AimGrenade)) continue;
                // The post-increment lets up to 33 candidate states be tried per attempt.
                if (tried++ > 32) break;

                if (TryStatePrefabs(t)) return true;
            }

            Log(LogLevel.Warning, "手雷落点预测：原版投掷类状态里没找到弧线预制体，本次不显示预测。");
            return false;
        }

        private static bool TryStatePrefabs(Type stateType)
        {
            try
            {
                // Creates a throwaway state through the catalog only to read its prefab fields;
                // success needs an arc prefab, while the endpoint prefab may be null.
                EntityStates.AimThrowableBaseAimOnly state = EntityStateCatalog.InstantiateState(stateType) as EntityStates.AimThrowableBaseAimOnly;
                if (state == null || state.arcVisualizerPrefab == null) return false;

                _arcPrefab = state.arcVisualizerPrefab;
                _endpointPrefab = state.endpointVisualizerPrefab;
                _endpointScale = state.endpointVisualizerRadiusScale;
                Log(LogLevel.Info, "手雷落点预测：使用原版视觉「" + stateType.Name + "」（弧线 " + (_arcPrefab != null ? "有" : "无") +
                    "，落点圈 " + (_endpointPrefab != null ? "有" : "无") + "，缩放 " + _endpointScale.ToString("0.##") + "）。");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Diag(string message)
        {
            if (_diagCount >= 8) return;
            _diagCount++;
            Log(LogLevel.Info, "手雷落点预测[诊断]：" + message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
