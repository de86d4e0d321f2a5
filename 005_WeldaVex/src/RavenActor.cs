/*
 * Declares a seven-value int-backed act enum and a one-method Yield interface.
 */
namespace WeldaVex
{
    internal enum RavenAct : int { Sit, Land, Outing, Hover, Dome, Strike, FlyOff }

    internal interface IRavenUser
    {
        void Yield();
    }
}
