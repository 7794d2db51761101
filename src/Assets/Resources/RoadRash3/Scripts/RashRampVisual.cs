/*
 * Squashes and stretches the transform for 0.45 seconds after Launch. Step counts the timer down
 * and applies one sine cycle to the scale captured by Initialize.
 */
using UnityEngine;
public sealed class RashRampVisual : MonoBehaviour
{
    Vector3 scale; float time;
    public bool Animating => time > 0;
    public void Initialize() { scale = transform.localScale; }
    public void Launch() { time = .45f; }
    public void Step(float dt)
    {
        time = Mathf.Max(0,time-dt);
        // The squash value `a` swings between about -0.14 and 0.14. Height grows by `a` while
        // width shrinks by a fifth of it, so the squash and stretch stay proportional.
        float a = time>0 ? Mathf.Sin((.45f-time)/.45f*Mathf.PI*2)*.14f : 0;
        transform.localScale = new Vector3(scale.x*(1-a*.2f),scale.y*(1+a),scale.z);
    }
    public void ResetPose() { time=0; transform.localScale=scale; }
}
