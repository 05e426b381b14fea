using Windows.Devices.Geolocation;

namespace eldeDor.Browser;

/// <summary>
/// The one place that touches WinRT Geolocation: the real Windows consent,
/// the way every other native Windows app gets a fix.
/// </summary>
internal static class WindowsLocation
{
    private static bool _granted;

    /// <summary>
    /// Asks Windows for location access and remembers a grant for the rest
    /// of the process.
    /// </summary>
    internal static async Task<LocationAccess> RequestAccessAsync()
    {
        // Only a grant is cached; a refusal asks Windows again on the next call, so the user can
        // change the setting meanwhile.
        if (_granted)
        {
            return LocationAccess.Allowed;
        }

        try
        {
            // RequestAccessAsync shows the Windows consent prompt only the first time; after that
            // it returns the stored decision.
            GeolocationAccessStatus status = await Geolocator.RequestAccessAsync();
            if (status != GeolocationAccessStatus.Allowed)
            {
                return LocationAccess.Refused;
            }

            _granted = true;
            return LocationAccess.Allowed;
        }
        // Windows refusing the call itself counts as a refusal, not as a
        // missing location service.
        catch (UnauthorizedAccessException)
        {
            return LocationAccess.Refused;
        }
        catch (Exception)
        {
            // Any other failure, such as a missing location service, is reported as Unavailable,
            // which callers treat differently from Refused.
            return LocationAccess.Unavailable;
        }
    }
}
