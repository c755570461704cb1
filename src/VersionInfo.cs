/*
 * Holds the build version as a compile-time constant string.
 */
namespace Derelicts
{
	public static class VersionInfo
	{
		public const string BUILD_VERSION = "1.2.1";
	}
}
