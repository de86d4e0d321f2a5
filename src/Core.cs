using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal enum FlightSit { Attack, Home, Follow, Circle, Scout, Dome, Hover, TakeOff, Arrive }

    /// <summary>
    /// What holds the raven right now. None, the first, is the bird left to itself on the
    /// shoulder: what AnimDirector.Of answers when nothing holds it.
    /// </summary>
    internal enum RavenAct { None, Sit, Land, Arrive, Outing, Hover, Command, Dome, Strike, FlyOff }

    /// <summary>
    /// Lets another part of the mod take the raven, which calls Yield on its current user first.
    /// </summary>
    internal interface IRavenUser
    {
        void Yield();
    }
}
