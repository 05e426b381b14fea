// Stand-in for Windows' location service: the consent that Windows would ask for is granted, so
// the browser's own per-site location permission is what decides.
using System.Threading.Tasks;

namespace Windows.Devices.Geolocation
{
    public enum GeolocationAccessStatus { Unspecified, Allowed, Denied }

    public static class Geolocator
    {
        public static Task<GeolocationAccessStatus> RequestAccessAsync() => Task.FromResult(GeolocationAccessStatus.Allowed);
    }
}
