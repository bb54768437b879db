// Stands in for the installer host, as installutil's command line: it creates CustomActions and runs
// Install then Commit, or Uninstall with /uninstall. Mono's installutil runs Install for /uninstall too.
using System.Collections;
using ALRINO.PinPoint;

class Program
{
    static void Main(string[] args)
    {
        CustomActions actions = new CustomActions();
        Hashtable state = new Hashtable();
        if (args.Length > 0 && args[0] == "/uninstall")
        {
            actions.Uninstall(state);
        }
        else
        {
            actions.Install(state);
            actions.Commit(state);
        }
    }
}
