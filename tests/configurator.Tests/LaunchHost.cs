using System;

/// <summary>
/// Test helper: builds the configurator's window in a process of its own, so that the launch option
/// comes from a command line of the test's choosing. The access key's tier is set here, by the
/// test's own call; it prints what the start set.
/// </summary>
internal static class LaunchHost
{
    [STAThread]
    private static int Main(string[] args)
    {
        Display.StartGdiPlusFirst();
        HPD.Common.SetTierForTest(HPD.Common.Tier.Tier2);
        using (var form = new MainForm())
        {
            Console.WriteLine(string.Join("|", form.Text, configurator.global.IsBusy,
                configurator.global.ActiveIndex, configurator.global.IsReady));
        }
        return 0;
    }
}
