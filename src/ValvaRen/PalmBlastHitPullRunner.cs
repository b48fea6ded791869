/*
 * Tracks which GameObjects the projectile carrying this component has hit, and serves that set to
 * the patched RadialForce search and pull filter. Add records a victim and, on the first record
 * only, calls SeekerProjectilePull.EnsureRadialForceOn for the host object. CollectHurtBoxes
 * expands each surviving victim into its hurt boxes, and Contains answers the per-hurt-box check.
 * StopPull empties the set and disables a RadialForce found by type name. Destroying the host
 * clears the set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ValvaRen
{
  /// <summary>
  /// 爆裂掌射弹身上的「命中目标」登记表。
  ///
  /// 挂在射弹本体上：掌命中目标时追加；RadialForce 取搜索结果时只取这里登记的；
  /// 射弹被毁，登记表一起销毁，拉力随之结束。
  /// </summary>
  public sealed class PalmBlastHitPullRunner : MonoBehaviour
  {
    public bool Contains(GameObject gameObject)
      => gameObject != null && _victims.Contains(gameObject);

    /// <summary>掌命中目标时调用；第一次登记时让射弹上的 RadialForce 生效。</summary>
    public void Add(GameObject gameObject)
    {
      if (gameObject == null) return;
      _victims.Add(gameObject);
      // The _configured flag limits the EnsureRadialForceOn call to one per runner, however many
      // victims are added. Adding the same victim twice is a no-op in the HashSet.
      if (!_configured)
      {
        _configured = true;
        SeekerProjectilePull.EnsureRadialForceOn(base.gameObject);
      }
    }

    /// <summary>给 RadialForce 的搜索结果用：登记过的敌人的全部受击盒。</summary>
    internal void CollectHurtBoxes(List<HurtBox> output)
    {
      if (output == null) return;
      foreach (var gameObject in _victims)
      {
        // Victims destroyed since registration, or bodies without a hurt box list, are skipped.
        // They contribute nothing, but the pull on the other victims goes on.
        if (gameObject == null) continue;
        var body = gameObject.GetComponent<CharacterBody>();
        if (body == null || body.hurtBoxGroup == null || body.hurtBoxGroup.hurtBoxes == null) continue;
        foreach (var hurtBox in body.hurtBoxGroup.hurtBoxes)
          if (hurtBox != null) output.Add(hurtBox);
      }
    }

    /// <summary>清空登记表并关掉射弹上的 RadialForce。</summary>
    public void StopPull()
    {
      _victims.Clear();
      // The type is looked up by name, so nothing is disabled if no such component is on the
      // object. Even then the set is already empty, so the patched search collects no targets.
      var force = GetComponent(AccessTools.TypeByName("RoR2.RadialForce")) as Behaviour;
      if (force != null) force.enabled = false;
    }

    /// <summary>射弹被毁：登记表随之销毁，拉力结束。</summary>
    private void OnDestroy() => _victims.Clear();

    private readonly HashSet<GameObject> _victims = new HashSet<GameObject>();
    private bool _configured;
  }
}
