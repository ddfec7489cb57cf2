/*
 * Checks the timestamps of an offline license lease and advances a stored clock value, signalling
 * each failure with CryptographicException.
 */
using System;
using System.Security.Cryptography;
namespace Selronor.Core
{
 /// <summary>Offline-only lease enforcement for retail map-data license tokens.</summary>
 public static class RetailLicenseTime
 {
  public static void Validate(long issued, long appUntil, long dataUseUntil, long offlineUntil, long now)
  {
   // The timestamps must satisfy issued < offlineUntil <= min(appUntil, dataUseUntil), and issued
   // may be ahead of now by up to 300 units of clock skew.
   if (issued <= 0 || issued > now + 300 || appUntil <= issued || dataUseUntil <= issued || offlineUntil <= issued || offlineUntil > appUntil || offlineUntil > dataUseUntil) throw new CryptographicException("Aineiston käyttölupa puuttuu tai on virheellinen. Uudista aktivointi verkossa.");
   if (now >= appUntil || now >= dataUseUntil) throw new CryptographicException("Lisenssin käyttöaika on päättynyt. Ladattua suojattua aineistoa ei voi avata. Uudista lisenssi.");
   if (now >= offlineUntil) throw new CryptographicException("Aineiston offline-käyttölupa on päättynyt. Uudista aktivointi verkossa.");
  }
  public static long CheckClock(long issued, long previous, long wall, long monotonicFloor)
  {
   if (previous < issued || wall < previous - 300 || wall < monotonicFloor - 300) throw new CryptographicException("Tietokoneen kello tai aikasuojauksen tila on muuttunut. Tarkista kello ja uudista aktivointi verkossa.");
   // Returns the latest of all four values: issued 1000, previous 2000, wall 1800 and floor 1900
   // pass the 300 tolerance and yield 2000.
   return Math.Max(Math.Max(issued, previous), Math.Max(wall, monotonicFloor));
  }
 }
}
