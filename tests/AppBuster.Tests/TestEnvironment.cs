using System.Runtime.CompilerServices;

namespace AppBuster.Tests;

internal static class TestEnvironment
{
  /// <summary>
  /// The program keeps its settings under the user's local application data: the tests get a
  /// folder of their own before anything reads that path.
  /// </summary>
  [ModuleInitializer]
  internal static void UseTemporaryUserData()
  {
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ab-userdata-").FullName);
  }
}
