/*
 * Builds six-colour bike and outfit palettes for riders. Make shades one base colour three ways
 * and snaps each channel to eighths. ForPlayer picks from a seven-colour list, with hand-set ramps
 * for choice 0. ForRival cycles two separate lists by index.
 */
using UnityEngine;
public struct RashRiderAppearance
{
    public Color BikeLight,BikeMid,BikeDark,OutfitLight,OutfitMid,OutfitDark;
    /// <summary>
    /// Each channel is scaled by the shade and rounded to one of eight levels, k/7. For example,
    /// 219/255 at shade 0.67 is 0.575, and 0.575 × 7 = 4.03, which snaps to 4/7.
    /// </summary>
    static Color Quantize(Color value,float shade) => new Color(Mathf.Round(value.r*shade*7)/7,Mathf.Round(value.g*shade*7)/7,Mathf.Round(value.b*shade*7)/7,1);
    public static RashRiderAppearance Make(Color bike,Color outfit)
    {
        return new RashRiderAppearance{BikeLight=Quantize(bike,1),BikeMid=Quantize(bike,.67f),BikeDark=Quantize(bike,.34f),OutfitLight=Quantize(outfit,1),OutfitMid=Quantize(outfit,.67f),OutfitDark=Quantize(outfit,.34f)};
    }
    public static RashRiderAppearance ForPlayer(int bike,int outfit)
    {
        var colors=new Color32[]{new Color32(0,182,73,255),new Color32(219,36,36,255),new Color32(36,109,219,255),new Color32(219,182,36,255),new Color32(182,36,219,255),new Color32(219,219,219,255),new Color32(73,73,73,255)};
        var result=Make(colors[Mathf.Clamp(bike,0,6)],colors[Mathf.Clamp(outfit,0,6)]);
        // Choice 0 replaces the computed shades with fixed ramps.
        if(bike==0)
        {
            result.BikeLight=new Color32(0,182,73,255);
            result.BikeMid=new Color32(0,109,73,255);
            result.BikeDark=new Color32(0,73,73,255);
        }
        if(outfit==0)
        {
            result.OutfitLight=new Color32(146,219,219,255);
            result.OutfitMid=new Color32(109,146,182,255);
            result.OutfitDark=new Color32(73,109,146,255);
        }
        return result;
    }
    public static RashRiderAppearance ForRival(int index)
    {
        var bikes=new Color32[]{new Color32(219,36,36,255),new Color32(219,182,36,255),new Color32(36,109,219,255),new Color32(219,219,219,255),new Color32(182,36,219,255),new Color32(255,109,0,255),new Color32(0,219,219,255),new Color32(219,73,146,255),new Color32(109,73,36,255),new Color32(73,146,219,255),new Color32(182,219,36,255),new Color32(146,146,182,255),new Color32(219,109,73,255),new Color32(73,73,182,255),new Color32(219,146,219,255)};
        var outfits=new Color32[]{new Color32(146,182,219,255),new Color32(219,73,36,255),new Color32(219,219,219,255),new Color32(146,73,182,255),new Color32(36,182,182,255)};
        // With 15 bikes and 5 outfits, the pairings repeat every 15 indices. Index 16 gives bike 1
        // and outfit 1.
        index=Mathf.Abs(index);
        return Make(bikes[index%bikes.Length],outfits[index%outfits.Length]);
    }
}
