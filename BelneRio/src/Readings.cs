/*
 * Turns one flight sample into per-channel display readings and text-file contents, and maps raw
 * values onto 0–1 gauge positions. Create walks every channel, takes a metric raw value, drops
 * non-finite or implausible ones, converts it through Convert (whose factor follows the unit Unit
 * picks) and formats it by category. Files then keeps the channels listed in TextChannels, keyed
 * by file name. GaugeScales works on raw values and uses Convert only to round vertical speeds.
 */
using System.Globalization;

namespace BelneRio;

public static class Readings
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    public static Dictionary<string, Reading> Create(FlightData? sample,FeederPreferences preferences,AircraftMetadata? metadata = null)
    {
        var result = new Dictionary<string, Reading>();
        foreach (var channel in Channels.All)
        {
            double? raw=null;
            // Wind direction adds 180° to the vector angle, so WindX=0, WindZ=5 gives
            // (0+540)%360=180. Calm air yields null. Flaps keep only a whole index in [0, count)
            // when the flap count exceeds one.
            if(sample is {} x)raw=channel.Id switch { "ias"=>x.Ias,"tas"=>x.Tas,"speed"=>x.GroundSpeed,"heading"=>x.Heading,"track"=>x.Track,"vspeed"=>x.VerticalSpeed,"altitude_asl"=>x.Altitude,"altitude_agl"=>x.Agl,"ground_native"=>x.GroundAltitude,"wind_speed"=>Math.Sqrt(x.WindX*x.WindX+x.WindZ*x.WindZ),"wind_direction"=>x.WindX==0&&x.WindZ==0?null:(Math.Atan2(x.WindX,x.WindZ)*180/Math.PI+540)%360,"netto"=>x.WindY,"weight"=>x.Weight,"flaps"=>metadata?.HasFlaps!=false&&x.FlapCount>1&&x.FlapIndex>=0&&x.FlapIndex<(metadata?.FlapCount ?? x.FlapCount)&&x.FlapIndex==Math.Truncate(x.FlapIndex)?x.FlapIndex:null,"temperature"=>x.Temperature,"pressure"=>x.Pressure,"gear"=>x.Gear,"on_ground"=>x.OnGround,"sim_rate"=>x.SimRate,_=>null };
            // NaN and infinities become missing, so they show as N/A.
            if(raw is {} number&&!double.IsFinite(number))raw=null;
            // Negative speeds, and zero or negative weight, pressure or sim rate, are treated as
            // having no value.
            if(raw<0&&channel.Id is "ias" or "tas" or "speed" or "wind_speed")raw=null;
            if(raw<=0&&channel.Id is "weight" or "pressure" or "sim_rate")raw=null;
            var unit=Unit(channel.Category,preferences);
            var text="N/A";
            // Angles format the unconverted value and wrap it, so -1 gives 359 and 359.6 rounds to
            // 0. Flap labels are keyed one-based, so index 0 looks up label 1. Vertical speed
            // swaps its sign for an arrow and tests the rounded value, so -0.04 m/s at one decimal
            // prints "0".
            if(raw is {} n){var value=Convert(n,channel.Category,preferences);text=channel.Category switch{"Altitude" or "Weight"=>Math.Round(value).ToString("N0",C),"Airspeed"=>channel.Id=="speed"?Math.Round(value).ToString("0",C):value.ToString("0.#",C),"Wind"=>value.ToString(preferences.Wind=="kt"?"0":"0.0",C),"Vertical"=>Math.Round(value,preferences.VerticalSpeed=="ft/min"?0:1).ToString(preferences.VerticalSpeed=="ft/min"?"N0":"0.0",C),"Angle"=>((Math.Round(n)%360+360)%360).ToString("0",C),"State"=>channel.Id=="gear"?(n==0?"Up":"Down"):n==0?"Airborne":"On ground",
"Index"=>metadata?.FlapLabels?.TryGetValue((int)n+1,out var label)==true?label:((int)n).ToString(C),_=>value.ToString("0.0",C)};if(channel.Id=="flaps"&&metadata?.FlapLabels?.ContainsKey((int)n+1)!=true)unit="index";if(channel.Id=="vspeed"){var v=Math.Round(value,preferences.VerticalSpeed=="ft/min"?0:1);text=v>0?"▴ "+text:v<0?"▾ "+text.TrimStart('-'):"0";}else if(channel.Id=="netto"){var v=Math.Round(value,preferences.VerticalSpeed=="ft/min"?0:1);if(v==0)text=preferences.VerticalSpeed=="ft/min"?"0":"0.0";else if(v>0)text="+"+text;}}
            // Every channel gets an entry, even with no sample, so Files can index any channel.
            result[channel.Id]=new(raw,text,unit);
        }return result;
    }

    public static string Unit(string category,FeederPreferences p)=>category switch{"Altitude"=>p.Altitude,"Airspeed"=>p.Airspeed,"Vertical"=>p.VerticalSpeed,"Wind"=>p.Wind,"Weight"=>p.Weight,"Temperature"=>p.Temperature,"Pressure"=>p.Pressure,"Length"=>p.Length,"Angle"=>"°",
        "Rate"=>"×",_=>""};
    /// <summary>
    /// An unmatched unit returns the value unchanged; 100 m/s in kt is 100*3600/1852 ≈ 194.4.
    /// </summary>
    public static double Convert(double value,string category,FeederPreferences p)=>Unit(category,p) switch{"ft"=>value/0.3048,"kt"=>value*3600/1852,"km/h"=>value*3.6,"mph"=>value*3600/1609.344,"ft/min"=>value*60/0.3048,"lb"=>value/0.45359237,"°F"=>value*1.8+32,"inHg"=>value/33.8638866667,_=>value};
    /// <summary>
    /// ToDictionary throws on a duplicate file name. Without units, angles still get "°".
    /// </summary>
    public static Dictionary<string,string> Files(Dictionary<string,Reading> readings,FeederPreferences p)=>Channels.All.Where(c=>p.TextChannels.Contains(c.Id)).ToDictionary(c=>c.File,c=>{var r=readings[c.Id];return p.IncludeUnits?r.Display:r.Text=="N/A"?"N/A":c.Category=="Angle"?r.Text+"°":r.Text;});
}

public static class GaugeScales
{
    public static GaugeScale? Calculate(string id,double? raw,FeederPreferences preferences,AircraftMetadata metadata)
    {
        if(raw is not {} value||!double.IsFinite(value))return null;
        switch(id)
        {
            // Square-root scale that is full at 609.6 m; 152.4 m gives sqrt(0.25)=0.5.
            case "altitude_agl":return new(Math.Clamp(Math.Sqrt(Math.Max(0,value/609.6)),0,1),false,value<0,value>609.6);
            // Full scale is 110% of Vne, converted from km/h to m/s. With no valid Vne the break
            // returns null.
            case "tas":if(metadata?.VneTasKph is {} tasVne&&tasVne>0&&double.IsFinite(tasVne))return new(Math.Clamp(value/(tasVne/3.6*1.1),0,1),value>tasVne/3.6,false,value>tasVne/3.6*1.1);break;
            // Falls back to 300 km/h when Vne is missing.
            case "ias":{var ias=metadata?.VneTasKph is {} vne&&vne>0&&double.IsFinite(vne)?vne*1.1/3.6:300/3.6;return new(Math.Clamp(value/ias,0,1),false,value<0,value>ias);}
            case "speed":return new(Math.Clamp(value/(400/3.6),0,1),false,value<0,value>400/3.6);
            // Spans 45% to 100% of max weight, so exactly max weight maps to 1.
            case "weight":if(metadata?.MaxWeightKg is {} mtow&&mtow>0&&double.IsFinite(mtow))return new(Math.Clamp((value-mtow*0.45)/(mtow*0.55),0,1),value>mtow,false,false);break;
            case "netto":case "vspeed":
                var converted=Math.Round(Readings.Convert(value,"Vertical",preferences),preferences.VerticalSpeed=="ft/min"?0:1);
                // A value that rounds to zero in the display unit centres the gauge; 1.25 maps to
                // 0.5+sqrt(0.25)/2=0.75.
                var center=converted==0?0:value;
                return new(.5+Math.Sign(center)*Math.Sqrt(Math.Min(Math.Abs(center),5)/5)/2,false,value<-5,value>5);
        }return null;
    }
}
