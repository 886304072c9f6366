using UnityEngine;

namespace BriraVel
{
    static class Ballistic
    {
        // Returns the launch velocity that carries an object from 'a' to 'b' in T seconds under
        // gravity, with optional linear drag. 'apex' receives the highest point of the arc.
        public static Vector3 Solve(Vector3 a, Vector3 b, float T, float drag, out float apex)
        {
            // If gravity is near zero, 9.81 is used so the division by g stays finite.
            float g = Mathf.Abs(Physics.gravity.y); if (g < 1f) g = 9.81f;
            Vector3 d = new Vector3(b.x-a.x,0f,b.z-a.z);
            float D=d.magnitude, dh=b.y-a.y, Dv, Vy;
            if(drag < 0.01f) { Dv = D/T; Vy = dh/T + 0.5f*g*T; apex = a.y + (Vy>0 ? Vy*Vy/(2f*g) : 0f); }
            else
            {
                // f is the distance per unit of starting speed after T seconds under linear drag,
                // used for both axes.
                float f=(1f-Mathf.Exp(-drag*T))/drag;
                Dv=D/f; Vy=(dh + g*T/drag)/f - g/drag;
                // T2 is the time at which the vertical speed reaches zero; it is 0 when the arc
                // starts going down.
                float T2 = Vy>0f ? -Mathf.Log(g/drag/(Vy+g/drag))/drag : 0f;
                apex = a.y + (Vy+g/drag)*((1f-Mathf.Exp(-drag*T2))/drag) - g*T2/drag;
            }
            return (D>0.01f ? d/D*Dv : Vector3.zero) + Vector3.up*Vy;
        }
    }
}
