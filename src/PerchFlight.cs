using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A raven on its way from its owner's shoulder to a perch seat. It flies through the same
    /// motor as every other flight, comes in over the seat from behind, and once down hands
    /// itself to the perch, which seats it. If the seat is freed on the way it turns back to its
    /// owner's shoulder instead.
    /// </summary>
    internal class PerchFlight : MonoBehaviour
    {
        internal PerchView View;
        internal int Seat;
        internal bool Munin;
        internal Player Owner;

        /// <summary>Where the approach starts: behind the seat and above it, in metres.</summary>
        internal static float ApproachBack = 0.8f, ApproachUp = 0.6f;
        /// <summary>Longest flight before the raven is simply set down, in seconds.</summary>
        internal static float MaxSeconds = 20f;
        /// <summary>How long a raven turned back waits for its owner's shoulder bird.</summary>
        internal static float BackWait = 6f;

        private RavenMotor _motor;
        private float _since;
        private bool _back;
        private long _pid;
        private float _backSince;

        private void Start()
        {
            _since = Time.time;
            Motor();
        }

        /// <summary>The motor, launched up and towards the seat the first time it is asked for.</summary>
        private RavenMotor Motor()
        {
            if (_motor != null) return _motor;
            _motor = RavenMotor.Of(gameObject, Munin, Owner);
            Vector3 toward = View != null ? Vector3.ProjectOnPlane(View.SeatT(Seat).position - transform.position, Vector3.up) : Vector3.zero;
            if (toward.sqrMagnitude > 0.0001f) toward = toward.normalized;
            _motor.Launch(Vector3.up * 2.5f + toward * 1.5f, "на жердину", 1f);
            return _motor;
        }

        /// <summary>The seat was freed while she was on the way: back to the owner's shoulder, or gone when the owner is.</summary>
        internal void TurnBack(long pid, bool munin)
        {
            _back = true;
            _pid = pid;
            Munin = munin;
            _backSince = Time.time;
            View = null;
            Home(0f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (_back) { Home(dt); return; }
            if (View == null)
            {
                Perches.Puff(gameObject, Munin, "its perch is gone");
                return;
            }
            RavenMotor m = Motor();
            if (m.Body == null) m.Launch(Vector3.up, "на жердину", 1f);
            FlightBody b = m.Body;

            Perches.Occupant o = View.At(Seat);
            Transform seat = View.Facing(Seat, o != null && o.Flip);
            Vector3 fwd = Vector3.ProjectOnPlane(seat.forward, Vector3.up);
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            Vector3 to = seat.position;
            Vector3 pre = to - fwd * ApproachBack + Vector3.up * ApproachUp;
            float gap = Vector3.Distance(transform.position, to);
            // Over the seat from behind, then straight down onto it.
            if (!b.Final && (Vector3.Distance(transform.position, pre) < 0.5f || gap < 1f)) b.MarkFinal();
            if (b.Final || gap < RavenFlight.TurnFrom)
                b.FaceHint(fwd, 1f - Mathf.Min(gap, RavenFlight.TurnFrom) / RavenFlight.TurnFrom);
            float left = m.Steer(b.Final ? to : pre, b.Style.Cruise, true, b.Final ? 2f : 0f, dt, Vector3.zero, b.Final ? 0f : 1f);
            m.Finish(dt, b.Final ? Mathf.Clamp01(1f - gap / Mathf.Max(0.5f, RavenFlight.FlareDistance)) : 0f);
            if ((b.Final && b.CanLand(left, Vector3.zero)) || Time.time - _since > MaxSeconds) Land();
        }

        private void Land()
        {
            PerchView v = View;
            GameObject bird = gameObject;
            View = null;
            // The perch seats the bird; this flight is done with it.
            v.Landed(Seat, bird);
            Destroy(this);
        }

        /// <summary>Hands over to the owner's shoulder bird as soon as there is one, flying towards the owner meanwhile.</summary>
        private void Home(float dt)
        {
            Player owner = PerchView.PlayerOf(_pid);
            if (owner == null)
            {
                Perches.Puff(gameObject, Munin, "turned back, its owner gone");
                return;
            }
            RavenMotor m = Motor();
            if (m.Body == null) m.Launch(Vector3.up, "на жердину", 1f);
            if (Perches.HandBack(_pid, Munin, transform.position, transform.rotation, m.Body.Vel, true))
            {
                Destroy(gameObject);
                return;
            }
            if (Time.time - _backSince > BackWait)
            {
                Perches.Puff(gameObject, Munin, "turned back, no shoulder to land on");
                return;
            }
            m.Steer(owner.transform.position + Vector3.up * 1.6f, m.Body.Style.Cruise, false, 0f, dt, Vector3.zero, 1f);
            m.Finish(dt, 0f);
        }
    }
}
