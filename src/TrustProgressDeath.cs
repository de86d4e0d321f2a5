/*
 * Small helpers: the current game day, 0 without an environment manager, and Add and Deed
 * overloads that pass no note.
 */
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Trust
    {
        static int Day() { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }
        static void Add(ItemDrop.ItemData item, bool munin, float amount, bool tell) { Add(item, munin, amount, tell, null); }

        internal static void Deed(bool sideMunin, float amount) { Deed(sideMunin, amount, null); }
    }
}
