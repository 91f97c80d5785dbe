using Microsoft.UI.Xaml;
using Velopack;

namespace RalviNor.App;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Velopack-Start­hook zuerst: Installation, Update, Deinstallation!
        VelopackApp.Build()
            .SetArgs(args)
            .SetAutoApplyOnStartup(false)
            .OnBeforeUninstallFastCallback(_ => Updates.OnUninstall())
            .Run();

        XamlGeneratedProgram.XamlGeneratedMain();
    }
}
