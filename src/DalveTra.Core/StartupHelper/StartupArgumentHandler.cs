/*
 * Splits the process command line into category and key/value entries: a "/Name" token opens a
 * category, and each following "-key=value" token is recorded under it until the next "/" token.
 * The result is computed once in the static constructor and exposed through Arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalveTra.Core.StartupHelper
{
  public static class StartupArgumentHandler
  {
    public static List<(string Argument, KeyValuePair<string, string> Param)> Arguments;

    static StartupArgumentHandler()
    {
      Arguments = GetStartupArguments();
    }

    public static List<(string, KeyValuePair<string, string>)> GetStartupArguments()
    {
      var args = Environment.GetCommandLineArgs();
      return ParseStartupArguments(args);
    }
    public static List<(string, KeyValuePair<string, string>)> ParseStartupArguments(string[] args)
    {
      var parsed = new List<(string, KeyValuePair<string, string>)>();
      for (int i = 0; i < args.Length; i++)
      {
        // Tokens before the first "/" are ignored, and so is the executable path that
        // GetCommandLineArgs puts first.
        if (args[i].StartsWith("/"))
        {
          var category = args[i].Substring(1);
          while (++i < args.Length)
          {
            // Tokens that start with neither "-" nor "/" are skipped.
            if (args[i].StartsWith("-"))
            {
              var arg = args[i].Substring(1);
              // "-Verbose" gives ("Verbose", ""); "-a=b=c" gives ("a", "b") because only the first
              // two split parts are used.
              var keyAndValue = arg.Contains('=') ?  arg.Split('=') : new[] { arg, "" };
              var pair = new KeyValuePair<string, string>(keyAndValue[0],keyAndValue[1]);
              parsed.Add((category, pair));
            }
            else if (args[i].StartsWith("/"))
            {
              // Steps back so the outer loop's increment lands on this "/" token again and starts
              // a new category.
              i -= 1;
              break;
            }
          }
        }
      }

      return parsed;
    }
  }
}
