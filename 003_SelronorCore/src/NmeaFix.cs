/*
 * Parses single NMEA 0183 sentences into one mutable record holding the latest position, speed,
 * course, heading and depth. Each value is stamped with the time the caller passes in. Parse
 * checks the framing and checksum, then branches on the three-letter sentence type and updates
 * only the fields that sentence carries. The freshness methods later test those stamps against a
 * five-second window.
 */
using System;
using System.Globalization;

namespace Selronor.Core
{
 /// <summary>Latest independent NMEA observations for continuous voyaging and recording.</summary>
 public sealed class NmeaFix
 {
  public double Latitude, Longitude, Speed = double.NaN, Course = double.NaN, Heading = double.NaN, Depth = double.NaN;
  public DateTime DepthReceived;
  public bool Valid;
  public DateTime Received, MotionReceived, HeadingReceived;
  public int Satellites;
	/// <summary>
	/// Depth counts as fresh for under five seconds, and a negative age from a clock that moved
	/// backwards counts as stale.
	/// </summary>
	public bool DepthFresh(DateTime now) { return !double.IsNaN(Depth) && (now - DepthReceived).TotalSeconds >= 0 && (now - DepthReceived).TotalSeconds < 5; }
  static bool Number(string s, out double n) { return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) && VesselProfile.Finite(n); }
  static bool Coordinate(string s, string hemisphere, bool latitude, out double value)
  {
   value = 0; double v; if (!Number(s, out v) || v < 0) return false;
   // The input is in ddmm.mmmm form, so 6010.5 splits into 60 degrees and 10.5 minutes, giving
   // 60.175.
   double d = Math.Floor(v / 100.0), minutes = v - d * 100;
   if (minutes >= 60) return false; value = d + minutes / 60;
   // Hemisphere letters are case-sensitive, and any letter other than the two expected ones
   // rejects the value.
   if (hemisphere == (latitude ? "S" : "W")) value = -value;
   else if (hemisphere != (latitude ? "N" : "E")) return false;
   return Math.Abs(value) <= (latitude ? 90 : 180);
  }
  public bool Parse(string sentence, DateTime now)
  {
   if (sentence == null || sentence.Length > 256 || sentence.Length < 10 || sentence[0] != '$') return false; sentence = sentence.Trim();
   int star = sentence.IndexOf('*'); byte checksum;
   // The checksum must be exactly two hex digits at the very end of the sentence.
   if (star < 0 || star + 3 != sentence.Length || !byte.TryParse(sentence.Substring(star + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out checksum)) return false;
   // The XOR covers every character between '$' and '*'.
   byte b = 0; for (int i = 1; i < star; i++) b ^= (byte)sentence[i];
   if (b != checksum) return false;
   // The first field is a two-letter talker followed by a three-letter type, as in GPRMC, so any
   // talker is accepted.
   var fields = sentence.Substring(1, star - 1).Split(','); if (fields[0].Length != 5) return false;
   string type = fields[0].Substring(2); double depth, heading;
   if (type == "DPT" && fields.Length >= 2 && Number(fields[1], out depth) && depth >= 0 && depth <= 12000) { Depth = depth; DepthReceived = now; return true; }
   // DBT depth is read from the metres field only when its unit marker is M.
   if (type == "DBT" && fields.Length >= 5 && fields[4] == "M" && Number(fields[3], out depth) && depth >= 0 && depth <= 12000) { Depth = depth; DepthReceived = now; return true; }
   if (type == "RMC" && fields.Length >= 10)
   {
    // A void status or a mode indicator N is still accepted as a sentence but clears Valid, so
    // Fresh turns false while the old coordinates stay in place.
    if (fields[2] != "A" || (fields.Length > 12 && fields[12] == "N")) { Valid = false; return true; }
    double lat, lon; if (!Coordinate(fields[3], fields[4], true, out lat) || !Coordinate(fields[5], fields[6], false, out lon)) return false;
    Latitude = lat; Longitude = lon; Received = now; Valid = true; double speed, course;
    // Unparsable or negative values become NaN instead of keeping stale motion data, and
    // MotionReceived is stamped either way.
    Speed = Number(fields[7], out speed) && speed >= 0 ? speed : double.NaN;
    Course = Number(fields[8], out course) && course >= 0 && course < 360 ? course : double.NaN;
    MotionReceived = now; return true;
   }
   if (type == "GGA" && fields.Length >= 10)
   {
    // An unreadable or zero fix quality marks the fix invalid; further down, Satellites becomes 0
    // if its field does not parse.
    int quality; if (!int.TryParse(fields[6], out quality) || quality <= 0) { Valid = false; return true; }
    double lat, lon; if (!Coordinate(fields[2], fields[3], true, out lat) || !Coordinate(fields[4], fields[5], false, out lon)) return false;
    Latitude = lat; Longitude = lon; Valid = true; Received = now; int.TryParse(fields[7], out Satellites); return true;
   }
   if (type == "VTG" && fields.Length >= 9)
   {
    // Unlike RMC, a VTG with mode N is rejected outright and leaves the record unchanged.
    if (fields.Length > 9 && fields[9] == "N") return false; double c, s;
    Course = fields[2] == "T" && Number(fields[1], out c) && c >= 0 && c < 360 ? c : double.NaN;
    Speed = fields[6] == "N" && Number(fields[5], out s) && s >= 0 ? s : double.NaN;
    MotionReceived = now;
    return true;
   }
   if (type == "HDT" && fields.Length >= 3 && fields[2] == "T" && Number(fields[1], out heading) && heading >= 0 && heading < 360) { Heading = heading; HeadingReceived = now; return true; }
   return false;
  }
  public bool Fresh(DateTime now) { return Valid && (now - Received).TotalSeconds >= 0 && (now - Received).TotalSeconds < 5; }
  /// <summary>
  /// A fresh course also needs a fresh position fix and a course reading less than five seconds
  /// old.
  /// </summary>
  public bool CourseFresh(DateTime now) { return Fresh(now) && !double.IsNaN(Course) && (now - MotionReceived).TotalSeconds < 5; }
 }
}
