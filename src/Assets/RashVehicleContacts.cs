/*
 * Detects and settles crashes in a lane-and-distance plane with swept box tests over one frame
 * step. Highway cars move only in distance and crossing cars only in lane. A hit rewinds the pair
 * to the contact time and marks both wrecked. Resolve returns how many hits fall within 120
 * distance units of the player.
 */
using UnityEngine;

public static class RashVehicleContacts
{
    // Swept tests prevent a fast vehicle from jumping over its target between frames.
    private static bool Axis(float start,float delta,float extent,ref float enter,ref float exit){
        if(Mathf.Abs(delta)<0.00001f)return Mathf.Abs(start)<=extent;
        float a=(-extent-start)/delta,b=(extent-start)/delta;
        enter=Mathf.Max(enter,Mathf.Min(a,b)); exit=Mathf.Min(exit,Mathf.Max(a,b));
        return enter<=exit;
    }
    private static bool Swept(Vector2 a,Vector2 b,Vector2 size,out float time)
    {
        // Already overlapping at the start leaves enter at 0, so time is 0.
        float enter=0,exit=1; bool hit=Axis(a.x,b.x-a.x,size.x,ref enter,ref exit)&&Axis(a.y,b.y-a.y,size.y,ref enter,ref exit);
        time=enter; return hit;
    }
    public static int Resolve(RashTraffic highway,RashCrossTraffic crossing,float playerDistance)
    {
        int nearbyCrashes=0;
        // Both axes use this one half-extent, a square around each car.
        const float Radius=(RashTraffic.VehicleLength+RashTraffic.VehicleWidth)*.5f;
        foreach(RashCrossTraffic.Car crossCar in crossing.Cars) if(crossCar.Active)
            foreach(RashTraffic.Car traffic in highway.Cars){
                // Pairs where both are already wrecked are skipped so a settled wreck is not hit
                // again.
                if(traffic.Respawned||traffic.Wrecked&&crossCar.Wrecked)continue;
                Vector2 oldDelta=new(traffic.Lane-crossCar.PreviousLane,traffic.PreviousDistance-crossCar.Distance),
                    newDelta=new(traffic.Lane-crossCar.Lane,traffic.Distance-crossCar.Distance);
                if(!Swept(oldDelta,newDelta,Vector2.one*Radius,out float time))continue;
                // Both cars are rewound to the contact point instead of ending the frame inside
                // each other.
                traffic.Distance=Mathf.Lerp(traffic.PreviousDistance,traffic.Distance,time);
                crossCar.Lane=Mathf.Lerp(crossCar.PreviousLane,crossCar.Lane,time);
                // Speed is stored only on the first crash, so a later hit does not overwrite it
                // with 0.
                if(!traffic.Wrecked)traffic.PreCrashSpeed=traffic.Speed;
                traffic.Wrecked=crossCar.Wrecked=true;traffic.Speed=0;
                if(Mathf.Abs(crossCar.Distance-playerDistance)<120)nearbyCrashes++;
            }
        // Crossing vehicles can hit each other too; using the previous frame prevents fast cross-traffic from tunnelling.
        for(int i=0;i<crossing.Cars.Count;i++)for(int j=i+1;j<crossing.Cars.Count;j++){
            RashCrossTraffic.Car a=crossing.Cars[i],b=crossing.Cars[j]; if(!a.Active||!b.Active||a.Wrecked&&b.Wrecked)continue;
            // Distance is fixed for crossing cars, so only the lane axis moves here.
            if(!Swept(new(a.PreviousLane-b.PreviousLane,a.Distance-b.Distance),new(a.Lane-b.Lane,a.Distance-b.Distance),
                new(RashTraffic.VehicleLength,RashTraffic.VehicleWidth),out float time))continue;
            a.Lane=Mathf.Lerp(a.PreviousLane,a.Lane,time);b.Lane=Mathf.Lerp(b.PreviousLane,b.Lane,time);
            a.Wrecked=b.Wrecked=true;
            if(Mathf.Abs(a.Distance-playerDistance)<120)nearbyCrashes++;
        }
        return nearbyCrashes;
    }
}
