// Stand-in for the WinRT location API (Windows.Devices.Geolocation.Geolocator) that net48 add-ins
// call for the device's position. No location service runs here: the request fails as it does on
// Windows when location is off or denied.
using System;
using System.Threading.Tasks;

namespace Windows.Devices.Geolocation
{
    public class Geolocator
    {
        public Task<Geoposition> GetGeopositionAsync()
        {
            var failed = new TaskCompletionSource<Geoposition>();
            failed.SetException(new UnauthorizedAccessException("Access to the location service is denied: no location service on this machine"));
            return failed.Task;
        }
    }

    public class Geoposition
    {
        public Geocoordinate Coordinate { get; }
    }

    public class Geocoordinate
    {
        public double Latitude { get; }
        public double Longitude { get; }
    }
}
