/*
 * Turns command-line arguments into startup flags and values. Switches match case-insensitively
 * and in any order, and --pipe and --parent-pid consume the argument that follows them. Parse
 * returns false if any argument was unknown or lacked its value, but still applies every
 * recognized one.
 */
using MelsaRa.AppBuster.WinApp.Logic;

namespace MelsaRa.AppBuster.WinApp.Configuration
{

  public class StartParameters
  {
    private const string PARAMETER_FORCE = @"/force";
    private const string PARAMETER_IGNOREOS = @"/ignoreos";
    private const string PARAMETER_LANGUAGE = @"/lang:";
    private const string PARAMETER_ADMIN = @"/admin";
    private const string PARAMETER_QUIET = @"/quiet";
    private const string PARAMETER_USER = @"/asuser";
    private const string PARAMETER_NOSRP = @"/nosrp";
    private const string PARAMETER_EXPORTLANGUAGEFILE = @"/exportlng";
    private const string PARAMETER_IGNOREREADONLYCONFIGFILE = @"/ignorereadonlycfg";
    private const string PARAMETER_ELEVATED_BROKER = @"--elevated-broker";
    private const string PARAMETER_PIPE = @"--pipe";
    private const string PARAMETER_PARENT_PID = @"--parent-pid";

    public bool StartForced { get; set; } = false;
    public bool IgnoreOS { get; set; } = false;
    public bool Admin { get; set; } = false;
    public bool AsUser { get; set; } = false;
    public bool Quiet { get; set; } = false;
    public bool NoSRP { get; set; } = false;
    public bool ExportLanguage { get; set; } = false;
    public bool IgnoreReadOnlyConfigFile { get; set; } = false;

    public bool IsShiftKeyPressed { get; set; }

    public string LangCode { get; set; } = string.Empty;
    public string ImportFile { get; set; } = string.Empty;

    // Elevation broker mode
    public bool IsElevatedBroker { get; set; } = false;
    public string BrokerPipeName { get; set; } = string.Empty;
    public int BrokerParentPid { get; set; } = 0;

    /// <summary>
    /// The raw arguments as passed, before lower-casing.
    /// </summary>
    public string[]? Args;

    public bool Parse(string[] args)
    {
      Args = args;
      var result = true;
      // No arguments is a valid case and leaves every default in place.
      if (args.Length < 1)
        return result;

      for (var i = 0; i < args.Length; i++)
      {
        // Lower-casing makes switches case-insensitive, but LangCode and ImportFile also keep the
        // lower-cased text. The pipe name is read from args directly and keeps its case.
        var arg = args[i].ToLower();
        if (arg == PARAMETER_ELEVATED_BROKER)
        {
          IsElevatedBroker = true;
        }
        else if (arg == PARAMETER_PIPE)
        {
          if (i + 1 < args.Length)
            BrokerPipeName = args[++i];
          else
            result = false;
        }
        else if (arg == PARAMETER_PARENT_PID)
        {
          // The index advances even when parsing fails, so --parent-pid x consumes x and only
          // marks the result false.
          if (i + 1 < args.Length && int.TryParse(args[++i], out var brokerParentPid))
            BrokerParentPid = brokerParentPid;
          else
            result = false;
        }
        else if (arg == PARAMETER_FORCE) StartForced = true;
        else if (arg == PARAMETER_IGNOREOS) IgnoreOS = true;
        else if (arg == PARAMETER_ADMIN) Admin = true;
        else if (arg == PARAMETER_USER) AsUser = true;
        else if (arg == PARAMETER_QUIET) Quiet = true;
        else if (arg == PARAMETER_NOSRP) NoSRP = true;
        else if (arg == PARAMETER_EXPORTLANGUAGEFILE) ExportLanguage = true;
        else if (arg.IndexOf(PARAMETER_LANGUAGE) >= 0)
        {
          // Takes the text after the first colon: /lang:de gives de. A bare /lang: gives an empty
          // code and a false result.
          var l = arg.Split(':');
          LangCode = l[1];
          if (string.IsNullOrEmpty(LangCode)) result = false;
        }
        else if (arg == PARAMETER_IGNOREREADONLYCONFIGFILE) IgnoreReadOnlyConfigFile = true;
        else if (File.Exists(arg)) ImportFile = arg;
        else result = false;
      }

      return result;
    }
  }
}
