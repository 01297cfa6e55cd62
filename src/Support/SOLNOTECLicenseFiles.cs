/*
 * Reads the driver's version from its assembly, as "[major.minor.build]".
 */
using System.Reflection;

namespace SOLNOTEC.Support {
  public static class SOLNOTECLicenseFiles {
    public static string driverVersion(Assembly assembly) {
      System.Version version = assembly.GetName().Version;
      return string.Format(
        "[{0}.{1}.{2}]", version.Major, version.Minor, version.Build
      );
    }
  }
}
