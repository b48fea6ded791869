/*
 * Scales the Mercenary's Eviscerate search radius and dash hit radius by one configured
 * multiplier; both values are static fields on the Evis and EvisDash states. Init must bind
 * RadiusMultiplier before ApplyRadii or Summary runs, as both read it without a null check. Each
 * radius is scaled from a base captured the first time its field holds a positive value, so
 * repeated ApplyRadii calls never compound: a base of 10 with multiplier 1.5 stays at 15 however
 * often it runs.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Merc;

namespace SelbeRio
{
    public static class MercEvisTweak
    {
        internal static ConfigEntry<float> RadiusMultiplier;
        private static ManualLogSource _log;

        private static bool _evisCaptured;
        private static float _baseEvisMaxRadius;
        private static bool _dashCaptured;
        private static float _baseDashOverlapRadius;
        private static bool _capturedLogged;

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;
            RadiusMultiplier = config.Bind(
                "Eviscerate",
                "RadiusMultiplier",
                1.5f,
                "剔除内脏的判定半径与伤害半径的放大倍率。1.5 = 扩大 50%（原版 1.0）。\n" +
                "同时作用于两处：连续斩击的索敌 / 伤害半径，以及起手突进的判定半径。");
        }

        public static void ApplyRadii()
        {
            float mult = RadiusMultiplier.Value;
            // A multiplier of 0 or below falls back to 1, which restores the captured base radius.
            if (mult <= 0f)
            {
                mult = 1f;
            }

            ApplyEvisRadius(mult);
            ApplyDashRadius(mult);
            LogCapturedOnce();
        }

        private static void ApplyEvisRadius(float mult)
        {
            float current = Evis.maxRadius;
            if (!_evisCaptured)
            {
                // While the field is still 0 or negative nothing is captured or written, and the
                // next ApplyRadii call tries again.
                if (current > 0f)
                {
                    _baseEvisMaxRadius = current;
                    _evisCaptured = true;
                }
                else
                {
                    return;
                }
            }

            Evis.maxRadius = _baseEvisMaxRadius * mult;
        }

        private static void ApplyDashRadius(float mult)
        {
            float current = EvisDash.overlapSphereRadius;
            if (!_dashCaptured)
            {
                if (current > 0f)
                {
                    _baseDashOverlapRadius = current;
                    _dashCaptured = true;
                }
                else
                {
                    return;
                }
            }

            EvisDash.overlapSphereRadius = _baseDashOverlapRadius * mult;
        }

        private static void LogCapturedOnce()
        {
            // Logs a single time, and only after both bases have been captured.
            if (_capturedLogged || !_evisCaptured || !_dashCaptured)
            {
                return;
            }

            _capturedLogged = true;
            Log(LogLevel.Message,
                "剔除内脏原版半径已记录：斩击半径 " + _baseEvisMaxRadius.ToString("0.##") +
                "，突进判定半径 " + _baseDashOverlapRadius.ToString("0.##") +
                "，放大后分别为 " + (_baseEvisMaxRadius * RadiusMultiplier.Value).ToString("0.##") + " / " +
                (_baseDashOverlapRadius * RadiusMultiplier.Value).ToString("0.##"));
        }

        public static string Summary()
        {
            return "剔除内脏（雇佣兵 R）：判定半径与伤害半径 x" +
                   RadiusMultiplier.Value.ToString("0.##") + "（每次挥砍只打 1 名敌人），对护甲 <= 0 的目标双倍伤害。";
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
