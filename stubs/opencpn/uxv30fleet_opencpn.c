/* Stand-in for the native geodesy library uxv30fleet_opencpn (not in this repository).
   It exports the three calls Selronor.Core's OpenCpnGeodesy makes and hands the work to
   PROJ's geodesic routines (Debian libproj-dev) on the WGS84 ellipsoid.
   Units: metres, degrees clockwise from north; longitude comes before latitude; 0 = success. */
#include <math.h>
#include <geodesic.h>

static struct geod_geodesic wgs84;
static int ready;

static const struct geod_geodesic *ellipsoid(void)
{
    if (!ready) { geod_init(&wgs84, 6378137.0, 1 / 298.257223563); ready = 1; }
    return &wgs84;
}

static double bearing(double azimuth) { double b = fmod(azimuth, 360.0); return b < 0 ? b + 360.0 : b; }

static int valid(double lon, double lat) { return isfinite(lon) && isfinite(lat) && fabs(lat) <= 90 && fabs(lon) <= 540; }

int uxvf_api_version(void) { return 1; }

int uxvf_inverse(double lon1, double lat1, double lon2, double lat2, double *distance, double *initial, double *final)
{
    double s12, azi1, azi2;
    if (!valid(lon1, lat1) || !valid(lon2, lat2)) return 1;
    geod_inverse(ellipsoid(), lat1, lon1, lat2, lon2, &s12, &azi1, &azi2);
    if (!isfinite(s12) || !isfinite(azi1) || !isfinite(azi2)) return 2;
    *distance = s12; *initial = bearing(azi1); *final = bearing(azi2);
    return 0;
}

int uxvf_travel(double lon, double lat, double distance, double course, double *lon2, double *lat2, double *final)
{
    double la, lo, azi2;
    if (!valid(lon, lat) || !isfinite(distance) || !isfinite(course)) return 1;
    geod_direct(ellipsoid(), lat, lon, course, distance, &la, &lo, &azi2);
    if (!isfinite(la) || !isfinite(lo) || !isfinite(azi2)) return 2;
    *lat2 = la; *lon2 = lo; *final = bearing(azi2);
    return 0;
}
