/*
 * Holds serializable data for marine lights with colour sectors and flash rhythms, a camera
 * post-effect that draws clouds over the rendered image, and forecast records of weather and ocean
 * values over time. LightSector tells whether a bearing lies in its arc, and MarineLight tells
 * whether the light is lit at a given time by walking its phase list. NavigationClouds loads its
 * shader when enabled, passes camera and weather values to it every frame, and copies the image
 * unchanged if the shader is missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Selronor.Demo
{
	[Serializable] public sealed class LightSector
	{
		public string id;
		public string colour;
		public string bearingConvention;
		public float start;
		public float end;
		public bool fullCircle;

		/// <summary>
		/// Wraps end minus start into 0..360, so start 350 and end 20 give 30; equal start and end
		/// give 0 unless fullCircle is set.
		/// </summary>
		public float Width => fullCircle ? 360f : Mathf.Repeat(end - start, 360f);
		/// <summary>
		/// Measures the bearing clockwise from start: start 350, width 30 and bearing 5 give offset
		/// 15, which is inside. A zero-width sector contains nothing.
		/// </summary>
		public bool Contains(float bearing) => fullCircle || (Width > 0 && Mathf.Repeat(bearing - start, 360f) < Width);
		/// <summary>
		/// Turns start by 180 degrees, so 200 gives 20.
		/// </summary>
		public float OutwardStart => Mathf.Repeat(start + 180f, 360f);
		public string Name => colour == "p" ? "punainen" : colour == "vi" ? "vihreä" : colour == "k" ? "keltainen" : colour == "v" ? "valkoinen" : "tuntematon väri";
		public Color Tint => colour == "p" ? new Color(1, .15f, .2f) : colour == "vi" ? new Color(.1f, 1, .35f) : colour == "k" ? Color.yellow : colour == "v" ? Color.white : Color.gray;
		public Color ChartTint => ChartAidSymbols.LightColor(colour);
	}

	[Serializable] public sealed class MarineLight
	{
		public string id, kind, signature, exact;
		public float[] phases;
		public float period, heightWater, heightGround, opticalRange, geographicRange;
		public bool rhythmKnown, alwaysOn, hasWaterHeight, hasGroundHeight, hasOpticalRange, hasGeographicRange;
		public LightSector[] sectors;
		public bool hasNominalRange, occasional;
		public float nominalRange;

		public bool OnAt(double seconds)
		{
			if (alwaysOn) return true;
			if (!rhythmKnown || period <= 0 || phases == null) return false;
			// The double modulo keeps t in [0, period) even for negative seconds: -1 with period 4
			// gives 3.
			double t = ((seconds % period) + period) % period;
			// Phases alternate lit and dark durations, starting lit. With phases {1, 3}, t 0.5 is
			// lit and t 2 is dark. Any time past the sum of the phases reads as dark.
			for (int i = 0; i < phases.Length; i++)
			{
				if (t < phases[i]) return i % 2 == 0;
				t -= phases[i];
			}
			return false;
		}

		public string Description =>
			kind + " • " + signature + "\nTarkka rytmi: " + exact +
			(hasWaterHeight ? "\nValon korkeus vedenpinnasta: " + heightWater.ToString("F2") + " m" : "") +
			(hasGroundHeight ? "\nValon korkeus maasta: " + heightGround.ToString("F2") + " m" : "") +
			(hasOpticalRange ? "\nOptinen kantama (rekisteri): " + opticalRange.ToString("F1") + " M" : "") +
			(hasGeographicRange ? "\nMaantieteellinen kantama (rekisteri): " + geographicRange.ToString("F1") + " M" : "");
	}

	[RequireComponent(typeof(Camera))] public sealed class NavigationClouds : MonoBehaviour
	{
		public float Coverage, WindFrom, WindSpeed, Rain;
		public bool Night;
		Material material;
		Camera view;
		bool ownsDepth;
		void OnEnable()
		{
			view = GetComponent<Camera>();
			// Remembers whether this component switched depth on, so OnDisable clears the flag
			// only in that case.
			ownsDepth = (view.depthTextureMode & DepthTextureMode.Depth) == 0;
			view.depthTextureMode |= DepthTextureMode.Depth;
			Shader shader = Resources.Load<Shader>("NavigationClouds");
			if (shader != null) material = new Material(shader);
		}
		void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			if (material == null) { Graphics.Blit(source, destination); return; }
			// h is the half-height of the view at unit distance along forward, and the right
			// vector is scaled by aspect as well.
			float h = Mathf.Tan(view.fieldOfView * Mathf.Deg2Rad * .5f);
			material.SetVector("_Forward", view.transform.forward);
			material.SetVector("_Right", view.transform.right * h * view.aspect);
			material.SetVector("_Up", view.transform.up * h);
			// Converts the background colour to linear when the project renders in linear colour
			// space.
			Color sky = QualitySettings.activeColorSpace == ColorSpace.Linear ? view.backgroundColor.linear : view.backgroundColor;
			material.SetVector("_SkyColour", new Vector4(sky.r, sky.g, sky.b, 1));
			material.SetFloat("_Coverage", Coverage);
			material.SetFloat("_Night", Night ? 1 : 0);
			material.SetFloat("_Rain", Rain);
			// WindFrom is where the wind comes from, so the vector points the other way: from 90
			// gives (-speed, 0).
			material.SetVector("_Wind", new Vector4(-Mathf.Sin(WindFrom * Mathf.Deg2Rad) * WindSpeed, -Mathf.Cos(WindFrom * Mathf.Deg2Rad) * WindSpeed, 0, 0));
			Graphics.Blit(source, destination, material);
		}
		void OnDisable()
		{
			// Frees the material that OnEnable created, so each enable and disable pair allocates
			// and releases exactly one.
			if (material != null) Destroy(material);
			material = null;
			if (view != null && ownsDepth) view.depthTextureMode &= ~DepthTextureMode.Depth;
			ownsDepth = false;
		}
	}

	[Serializable] public sealed class ForecastFrame
	{
		public long utc, windUtc, cloudUtc, currentUtc, waveUtc;
		public float windFrom, windSpeed, cloud, temperature, currentTo, currentSpeed, waveHeight, visibility, humidity, rain;
		public bool weather, windSpeedKnown, windDirectionKnown, cloudKnown, current, waves, visibilityKnown, humidityKnown, rainKnown;
	}

	[Serializable] public sealed class ForecastPoint
	{
		public double lat, lon, modelLat, modelLon;
		public long fetched;
		public List<ForecastFrame> frames = new List<ForecastFrame>();
		public string weatherSource = "Ilmatieteen laitos", oceanSource = "MET Norway";
	}
}
