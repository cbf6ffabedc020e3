/*
 * Tests StartParameters.Parse on slash switches and on double-dash broker options. Switches match
 * in any case and the /lang: code is lowercased. Parse returns false for an unknown switch or a
 * malformed value, yet still applies the arguments it understands, and the broker options take the
 * next argument as their value.
 */
using MelsaRa.AppBuster.WinApp.Configuration;

namespace AppBuster.Tests;

public class StartParametersTests
{
  [Fact]
  public void Parse_AcceptsSwitchesInAnyCase()
  {
    var parameters = new StartParameters();

    Assert.True(parameters.Parse(["/FORCE", "/Quiet", "/nosrp", "/LANG:DE"]));
    Assert.True(parameters.StartForced);
    Assert.True(parameters.Quiet);
    Assert.True(parameters.NoSRP);
    Assert.Equal("de", parameters.LangCode);
  }

  [Fact]
  public void Parse_LanguageWithoutCode_IsMalformed()
  {
    var parameters = new StartParameters();

    // An empty code after /lang: makes Parse return false and leaves LangCode empty.
    Assert.False(parameters.Parse(["/lang:"]));
    Assert.Equal(string.Empty, parameters.LangCode);
  }

  [Fact]
  public void Parse_UnknownSwitch_FailsButParsesTheRest()
  {
    var parameters = new StartParameters();

    Assert.False(parameters.Parse(["/nosuchswitch", "/admin"]));
    Assert.True(parameters.Admin);
  }

  [Fact]
  public void Parse_BrokerSwitches_TakeTheirValues()
  {
    var parameters = new StartParameters();

    Assert.True(parameters.Parse(["--elevated-broker", "--pipe", "AbPipe", "--parent-pid", "4711"]));
    Assert.True(parameters.IsElevatedBroker);
    Assert.Equal("AbPipe", parameters.BrokerPipeName);
    Assert.Equal(4711, parameters.BrokerParentPid);
    // A parent pid that is not a number makes the parse fail.
    Assert.False(new StartParameters().Parse(["--parent-pid", "x"]));
  }
}
