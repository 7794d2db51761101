/*
 * Keeps grounded, mounted riders from overlapping sideways while a race is running. Each rival,
 * plus the active police rider in the slot after the rivals, is checked against the player and
 * then against every later rider. Four passes let chains of pushes settle. Airborne riders are
 * skipped.
 */
using System;using UnityEngine;
public static class RashRiderContacts
{
    const float Width=1.55f,Length=2.8f;
    /// <summary>
    /// The required lane gap follows an ellipse. With a distance gap of 1.4, the result is 1.55 ×
    /// √0.75 ≈ 1.34, and it falls to zero at 2.8 or beyond.
    /// </summary>
    static float Required(float dz)=>Mathf.Abs(dz)>=Length?0:Width*Mathf.Sqrt(1-dz*dz/(Length*Length));
    static bool Mounted(RashRaceState.Rival r)=>r.Down==0&&!r.Finished;
    public static void Resolve(RashRaceState race,RashPolice police,bool playerAirborne=false,float[] jumps=null,bool copAirborne=false,float playerSideSpeed=0)
    {
        if(race.State!=RashRaceState.Phase.Running)return;
        for(int pass=0;pass<4;pass++)for(int first=0;first<race.Rivals.Length+1;first++)
        {
            var a=first<race.Rivals.Length?race.Rivals[first]:police.Active?police.Rider:null;
            if(a==null||!Mounted(a))continue;
            bool aAirborne=first<race.Rivals.Length?jumps!=null&&jumps[first]>0:copAirborne;
            if(aAirborne)continue;
            if(race.PlayerDown==0&&!playerAirborne)
            {
                float need=Required(a.Distance-race.PlayerDistance),gap=a.Lane-race.PlayerLane;
                // The player is displaced by 35% of the overlap, and the rider takes whatever the
                // player did not actually move. A zero gap is split by index parity.
                if(Mathf.Abs(gap)<need){float dir=gap==0?(first%2==0?1:-1):Mathf.Sign(gap);float push=need-Mathf.Abs(gap);float before=race.PlayerLane;race.DisplacePlayer(-dir*push*.35f);a.Lane=Mathf.Clamp(a.Lane+dir*(push-Mathf.Abs(race.PlayerLane-before)),-10*1.7f,10*1.7f);if(push>.06f)race.RegisterBump(dir*.35f);
                    // A player moving sideways faster than 2.5 toward the rider shoves them with a
                    // recoil of 2 to 8. A 0.7 s cooldown then applies.
                    if(dir*playerSideSpeed>2.5f&&a.BodyShoveCooldown<=0){a.Recoil=dir*Mathf.Clamp(Mathf.Abs(playerSideSpeed)*.75f,2,8);a.TargetLane=a.Lane;a.ShoveRecovery=.7f;a.HitSide=dir;a.BodyShoveCooldown=.7f;}}
            }
            for(int second=first+1;second<race.Rivals.Length+1;second++)
            {
                var b=second<race.Rivals.Length?race.Rivals[second]:police.Active?police.Rider:null;
                if(b==null||!Mounted(b))continue;
                bool bAirborne=second<race.Rivals.Length?jumps!=null&&jumps[second]>0:copAirborne;
                if(bAirborne)continue;
                float need=Required(a.Distance-b.Distance),gap=b.Lane-a.Lane;
                if(Mathf.Abs(gap)>=need)continue;
                // Two riders split the overlap evenly. Each is clamped to ±17.
                float push=(need-Mathf.Abs(gap))*.5f;
                float direction=gap==0?1:Mathf.Sign(gap);
                a.Lane=Mathf.Clamp(a.Lane-direction*push,-10*1.7f,10*1.7f);b.Lane=Mathf.Clamp(b.Lane+direction*push,-10*1.7f,10*1.7f);
            }
        }
    }
}
