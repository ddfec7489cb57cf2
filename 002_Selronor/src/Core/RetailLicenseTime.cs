/*
 * Checks license time limits and guards against the clock being set back, throwing
 * CryptographicException with a user-facing Finnish message on any failure. Validate checks the
 * timestamps' order, then expiry. CheckClock tolerates 300 of backward drift and returns the
 * largest of its four inputs.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Selronor.Core
{
    public static class RetailLicenseTime
    {
        public static void Validate(long issued, long appUntil, long dataUseUntil, long offlineUntil, long now)
        {
            // Issued may lead now by at most 300 to allow small skew. The offline limit may not
            // outlast either other limit.
            if (issued <= 0 || issued > now + 300L || appUntil <= issued || dataUseUntil <= issued || offlineUntil <= issued || offlineUntil > appUntil || offlineUntil > dataUseUntil) throw new CryptographicException("Aineiston käyttölupa puuttuu tai on virheellinen. Uudista aktivointi verkossa.");
            // Expiry is checked before the offline limit, so an expired license reports expiry
            // even when offline use has also ended.
            if (now >= appUntil || now >= dataUseUntil) throw new CryptographicException("Lisenssin käyttöaika on päättynyt. Ladattua suojattua aineistoa ei voi avata. Uudista lisenssi.");
            if (!(now < offlineUntil)) throw new CryptographicException("Aineiston offline-käyttölupa on päättynyt. Uudista aktivointi verkossa.");
        }
        public static long CheckClock(long issued, long previous, long wall, long monotonicFloor)
        {
            // With previous 1000, a wall time of 650 is below 700 and throws. A wall time of 750
            // passes and returns 1000.
            if (previous < issued || wall < previous - 300L || wall < monotonicFloor - 300L) throw new CryptographicException("Tietokoneen kello tai aikasuojauksen tila on muuttunut. Tarkista kello ja uudista aktivointi verkossa.");
            return Math.Max(Math.Max(issued, previous), Math.Max(wall, monotonicFloor));
        }
    }
}
