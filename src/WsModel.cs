using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Splatform;

namespace WeldaVex
{
    /// <summary>Деталь модели: откуда она взята, где стоит и как выглядит.</summary>
    internal class WsPart
    {
        internal string Src = "";
        internal Vector3 Pos, Rot;
        internal Vector3 Scale = Vector3.one;
        internal bool Tinted;
        internal Color Tint = Color.white;
        internal string Mat = "";        // произвольное имя штатного материала игры
        internal bool Glow;              // свечение
        internal Color GlowColor = new Color(1f, 0.55f, 0.2f);
        internal float GlowPower = 1f;

        /// <summary>Ключ всего, что меняет вид детали: оттенок, материал и свечение.</summary>
        internal string LookKey()
        {
            // Invariant culture keeps the glow power written the same way on every locale, and the
            // "|" separators keep the three parts apart. An untinted part with no material and no
            // glow gives "||". Two parts with the same key look the same.
            return (Tinted ? ColorUtility.ToHtmlStringRGBA(Tint) : "") + "|" + Mat + "|" + (Glow
                ? ColorUtility.ToHtmlStringRGB(GlowColor)
                    + GlowPower.ToString("0.###", CultureInfo.InvariantCulture) : "");
        }

        internal WsPart Clone()
        {
            // Every field is a struct or a string, so the copy shares nothing that can be changed
            // through the original.
            return new WsPart { Src = Src, Pos = Pos, Rot = Rot, Scale = Scale,
                Tinted = Tinted, Tint = Tint, Mat = Mat,
                Glow = Glow, GlowColor = GlowColor, GlowPower = GlowPower };
        }
    }

    /// <summary>Одна модель мастерской: имя, заметка, файл, детали, данные для игры, куда монтируется,
    /// и две позы по 11 чисел.</summary>
    internal class WsModel
    {
        internal string Name = "";
        internal string Note = "";
        internal string File = "";
        internal List<WsPart> Parts = new List<WsPart>();
        internal string Use = "", Id = "", Cost = "", Station = "";
        /// <summary>Куда монтируется; «wall» — на стену.</summary>
        internal string Mount = "";
        /// <summary>
        /// The comparison is exact and case-sensitive; "Wall" does not count.
        /// </summary>
        internal bool Wall { get { return Mount == "wall"; } }

        /// <summary>
        /// Both arrays always hold 11 numbers, even when nothing has been loaded into them.
        /// </summary>
        internal float[] Pose = new float[11], Stand = new float[11];
        internal float PerDay;

        /// <summary>Скольким можно сесть: по деталям «@seat».</summary>
        internal int Seats
        {
            get
            {
                int seats = 0;
                // Each "@seat" part counts as one seat, so a model with none has 0.
                foreach (WsPart q in Parts) if (q.Src == "@seat") seats++;
                return seats;
            }
        }
    }
}
