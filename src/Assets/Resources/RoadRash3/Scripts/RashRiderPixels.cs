/*
 * Feeds the rider's pixel shader through a MaterialPropertyBlock on a material made per instance.
 * Step advances a four-phase tire counter from speed and pushes the palette switch, any custom
 * colours, the phase, and a tread rectangle looked up by the sprite's texture name.
 */
using System;using System.Collections.Generic;using UnityEngine;
public sealed class RashRiderPixels : MonoBehaviour
{
    [Serializable]class Bands{public Band[] frames;}
    [Serializable]class Band{public string name;public int x,y,width,height;}
    /// <summary>
    /// Tread rectangles are loaded once and shared by every instance.
    /// </summary>
    static Dictionary<string,Vector4> bounds;
    SpriteRenderer image;Material material;MaterialPropertyBlock properties;float ticks;
    public bool OpponentPalette{get;private set;}
    public bool HasCustomAppearance {get;private set;}
    public RashRiderAppearance Appearance {get;private set;}
    public int TirePhase{get;private set;}
    public void Initialize(bool opponent)
    {
        // Re-initializing destroys the previous material before making a new one.
        image=GetComponent<SpriteRenderer>();OpponentPalette=opponent;properties??=new MaterialPropertyBlock();if(material)Destroy(material);
        material=new Material(Shader.Find("Rash/RiderPixels"));image.sharedMaterial=material;
        if(bounds==null)
        {
            bounds=new Dictionary<string,Vector4>();
            var data=JsonUtility.FromJson<Bands>(Resources.Load<TextAsset>("RoadRash3/Vehicles/rider_treads").text);
            foreach(var band in data.frames)bounds[band.name]=new Vector4(band.x,band.y,band.width,band.height);
        }
        Step(0,0,false);
    }
    public void Step(float dt,float speed,bool riding)
    {
        if(!image)return;
        // The tire phase advances at speed × 5/40 ticks per second, capped at 5, and wraps at 4. A
        // speed of 16 gives 2 ticks per second. Below 0.25, or when not riding, the phase resets
        // to zero.
        if(!riding||speed<.25f)ticks=0;else ticks=(ticks+Mathf.Max(0,dt)*Mathf.Clamp(speed*5/40,0,5))%4;
        TirePhase=Mathf.FloorToInt(ticks);
        // A custom appearance also switches the shader to the opponent palette path, so its
        // colours take effect.
        image.GetPropertyBlock(properties);properties.SetFloat("_OpponentPalette",OpponentPalette||HasCustomAppearance?1:0);
        if(HasCustomAppearance)
        {
            properties.SetVector("_BikeLight",Appearance.BikeLight);properties.SetVector("_BikeMid",Appearance.BikeMid);properties.SetVector("_BikeDark",Appearance.BikeDark);
            properties.SetVector("_OutfitLight",Appearance.OutfitLight);properties.SetVector("_OutfitMid",Appearance.OutfitMid);properties.SetVector("_OutfitDark",Appearance.OutfitDark);
        }
        properties.SetFloat("_TirePhase",TirePhase);
        // The tread band is zero when not riding or when the texture has no entry.
        properties.SetVector("_TireBand",riding&&image.sprite&&bounds.TryGetValue(image.sprite.texture.name,out var band)?band:Vector4.zero);
        image.SetPropertyBlock(properties);
    }
    /// <summary>
    /// The immediate Step applies the change without waiting for the next frame. It also resets the
    /// tire phase.
    /// </summary>
    public void ClearAppearance(){HasCustomAppearance=false;Step(0,0,false);}
    public void SetAppearance(RashRiderAppearance appearance){Appearance=appearance;HasCustomAppearance=true;Step(0,0,false);}
    void OnDestroy(){if(material)Destroy(material);}
}
