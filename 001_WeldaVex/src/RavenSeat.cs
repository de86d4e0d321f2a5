namespace WeldaVex;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>The raven refuses the shoulder for a while after being taken off, per raven: taking one off starts a wait on
/// putting that one back on. Putting a raven on is checked in MaySit, taking it off starts the wait in TakenOff.</summary>
internal static class RavenSeat
{
  internal static bool Enabled = true;
  internal static float Minutes = 30f;

  /// <summary>While set, the shoulder check lets every raven pass.</summary>
  internal static bool Restoring;

  private static string Key(bool munin) => munin ? "RavenWatch_seatMunin" : "RavenWatch_seatHugin";

  /// <summary>
  /// Stored as invariant-culture text so a comma locale does not break parsing; a missing or
  /// unreadable value means no wait.
  /// </summary>
  private static double Until(Player p, bool munin) => p != null && p.m_customData.TryGetValue(Key(munin), out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

  /// <summary>Forgets both waits.</summary>
  internal static void Reset(Player p)
  {
    if (p == null)
      return;
    p.m_customData.Remove(Key(false));
    p.m_customData.Remove(Key(true));
  }

  /// <summary>The time left of one raven's wait as text, empty once it is over.</summary>
  internal static string Left(Player p, bool munin)
  {
    var left = WorldTime.Sane(Until(p, munin) - WorldTime.Now);
    return left > 0f ? RavenAbilities.Span(left) : "";
  }

  /// <summary>Whether the local player may put a raven on the shoulder: not while the same raven already sits there, nor while its wait runs.</summary>
  internal static bool MaySit(Humanoid who, ItemDrop.ItemData item)
  {
    // Everything that isn't the local player putting on a raven not already equipped passes
    // untouched; Restoring lets saved gear reequip without the wait.
    if (!Enabled || Restoring || who is not Player p || p != Player.m_localPlayer || !RavenItem.IsRaven(item, out var munin) || item.m_equipped)
      return true;
    RavenItem.Worn(p, out var hugin, out var worn);
    // One of each raven at a time; a second copy of the same one is refused.
    if ((munin ? worn : hugin) != null)
    {
      RavenMsg.Center(p, munin ? "На плечі вже сидить Мунін.\nДругого він заклює." : "На плечі вже сидить Хугін.\nДвом там тісно.");
      return false;
    }
    var left = Left(p, munin);
    if (left.Length == 0)
      return true;
    RavenMsg.Center(p, munin ? $"Мунін ще ображений, дебіле.\nЧекай {left}." : $"Хугін ще сумує.\nСяде через {left}.");
    return false;
  }

  /// <summary>Starts the wait when the local player takes a raven off the shoulder, and tells of it.</summary>
  internal static void TakenOff(Humanoid who, ItemDrop.ItemData item)
  {
    if (!Enabled)
      return;
    // Loading and death unequip gear too; those must not start a wait.
    if (who is not Player p || p != Player.m_localPlayer || PovBelt.Loading || p.IsDead())
      return;
    if (!RavenItem.IsRaven(item, out var munin))
      return;
    // Switched off, the wait starts nothing new.
    if (Minutes <= 0f)
      return;
    // A raven that is away is not sulked over, so no wait starts and trust is untouched.
    if (Trust.Away(item))
    {
      // The raven is away, taking it off brings no sulk.
      p.Message(MessageHud.MessageType.TopLeft, $"{Plugin.RavenName(munin)}а нема на плечі — образи не буде.", 0, null, false);
      return;
    }
    // The wait is stored in seconds: 30 minutes gives 1800.
    WorldTime.Set(p.m_customData, Key(munin), Minutes * 60f);
    Trust.OnTakenOff(item);
    var span = RavenAbilities.Span(Minutes * 60f);
    RavenMsg.Center(p, munin ? $"Мунін образився на такого дебіла.\nНе сяде на плече ще {span}." : $"Хугін сумно злетів з плеча.\nНе сяде ще {span}.");
  }
}
