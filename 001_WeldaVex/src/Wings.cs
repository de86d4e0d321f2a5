namespace WeldaVex;

using UnityEngine;

/// <summary>The wings effect: a timed buff, faster running and less stamina spent on it. The character carries it alone.</summary>
internal static class Wings
{
  internal const string EffectName = "RavenWatch_Wings";
  internal static readonly int Hash = EffectName.GetStableHashCode();

  /// <summary>Base seconds the buff lasts; the bond stretches it.</summary>
  internal static float Seconds = 20f;

  /// <summary>The ceiling of the duration, at full bond.</summary>
  internal static float SecondsTop = 40f;

  /// <summary>Percent more movement speed while the buff lasts.</summary>
  internal static float SpeedPercent = 50f;

  /// <summary>Percent less stamina the run costs.</summary>
  internal static float RunStaminaPercent = 30f;

  private static SE_Stats? _template;

  /// <summary>The seconds one wings buff lasts, between the base and the ceiling by the bond, rounded.</summary>
  internal static float Duration() => Mathf.Floor(Trust.Lerp(true, Seconds, SecondsTop) + 0.5f);

  /// <summary>Puts the buff on the character at hand.</summary>
  internal static void Start(Player p)
  {
    var se = RavenFx.Template(ref _template, EffectName);
    se.m_name = "Крила Муніна";
    se.m_tooltip = $"+{Mathf.RoundToInt(SpeedPercent)}% до швидкості руху, біг коштує на {Mathf.RoundToInt(RunStaminaPercent)}% менше витривалості";
    se.m_icon = AbilityIcons.ForEffect("wings", true);
    se.m_ttl = Mathf.Max(1f, Duration());
    // SpeedPercent 50 becomes 0.5 times the bond factor; negatives clamp to zero.
    se.m_speedModifier = Mathf.Max(0f, SpeedPercent) / 100f * Trust.Mul(true, 0.05f);
    // Negative, so the drain shrinks: 30 gives -0.3. Clamped to 0..100 so the run never refunds
    // stamina.
    se.m_runStaminaDrainModifier = -Mathf.Clamp(RunStaminaPercent, 0f, 100f) / 100f;
    p.GetSEMan().AddStatusEffect(se, true);
  }
}
