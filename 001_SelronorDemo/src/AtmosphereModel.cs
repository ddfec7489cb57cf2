/*
 * Turns a forecast frame or a manual preset into an atmosphere state and gives the light
 * extinction and halo factors that follow from visibility. Presets 1 to 4 fix every value and
 * leave the known flags false. Any other preset reads the forecast, using defaults for missing
 * fields.
 */
using UnityEngine;
namespace Selronor.Demo {
 public static class AtmosphereModel {
  public static AtmosphereState For(ForecastFrame f,int preset) {
   if(preset==1) return new AtmosphereState{Visibility=50000,Cloud=.05f};
   if(preset==2) return new AtmosphereState{Visibility=6000,Cloud=.4f,Humidity=90};
   if(preset==3) return new AtmosphereState{Visibility=600,Cloud=1,Humidity=100};
   if(preset==4) return new AtmosphereState{Visibility=3000,Cloud=1,Humidity=96,Rain=4};
   return new AtmosphereState{Visibility=f!=null&&f.visibilityKnown?Mathf.Clamp(f.visibility,50,100000):50000,VisibilityKnown=f!=null&&f.visibilityKnown,Rain=f!=null&&f.rainKnown?Mathf.Clamp(f.rain,0,100):0,RainKnown=f!=null&&f.rainKnown,Cloud=f!=null?f.cloud:0,Humidity=f!=null?f.humidity:0};
  }
  /// <summary>
  /// Distance equal to visibility gives e^-3.912 ≈ 0.02. Visibility is floored at 50 m so it is
  /// never divided by zero.
  /// </summary>
  public static float Transmission(float distance,float visibility){return Mathf.Exp(-3.912f*Mathf.Max(0,distance)/Mathf.Max(50,visibility));}
  /// <summary>
  /// Visibility 600 gives 0.95. From 12000 m upward the result is 0.
  /// </summary>
  public static float Halo(float visibility){return Mathf.Clamp01((12000-visibility)/12000f);}
 }
}
