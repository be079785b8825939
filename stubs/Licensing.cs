// Stand-in for Syncfusion's licence registration. It keeps the key it is given;
// it validates nothing and unlocks nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    private static string? registeredKey;

    public static void RegisterLicense(string licenseKey)
    {
        registeredKey = licenseKey;
    }
}
