/*
 * Checks how the main window starts. One test builds MainForm on the Ui helper's thread and checks
 * its controls, title and global state. The others run the built test executable under mono with a
 * launch option and parse its last output line, a '|'-separated state whose first field is a title
 * and whose rest are three expected values.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void Window_HoldsEveryControlItsCodeUses_AndTheDevice()
    {
        // Runs on the Ui helper's thread; an exception thrown inside comes back rethrown, with the
        // original as its inner exception.
        Ui.Run(() =>
        {
            // Set before the form is built, as Ui.ShownForm also does.
            HPD.Common.SetTierForTest(HPD.Common.Tier.Tier2);
            MainForm form = new MainForm();
            string[] names = { "dpfsParamsGrid", "stageSettingsGrid", "plateSettingsGrid", "fsParamsGrid", "dvpFreqGrid",
                "maskSetGrid", "stagePosGrid", "dropVolGrid", "dvpConstantsGrid", "nozParamsGrid", "pl", "blockCheckGrid", "dispParamsGrid",
                "dddispoptionssettings", "ddSettingsTable", "ddDispCurveTable", "channelCodeList", "channelNameList",
                "channelChooser", "entryList", "firstReadingBox", "secondReadingBox", "countBox", "statusCountBox",
                "storedCountBox", "channelCodeBox", "hp", "hu", "hx", "mm", "lblStatus" };
            foreach (string name in names)
            {
                // Each name is read by reflection as a private instance field, so a renamed field
                // makes this throw; FindForm proves the control was added under the form.
                Control control = Ui.Field<Control>(form, name);
                Assert.Same(form, control.FindForm());
            }
            foreach (string name in new[] { "labelGroup1", "labelGroup2" })
            {
                Assert.All(Ui.Field<Label[]>(form, name), label => Assert.Same(form, label.FindForm()));
            }
            Assert.StartsWith(StringTable.akg(612260891), form.Text);
            Assert.Equal(OverlayMode.HPD, configurator.global.CurrentMode);
            Assert.NotNull(configurator.global.ActiveProfileValue);
            form.Dispose();
        });
    }

    private static string Launch(params string[] args)
    {
        // The test runner may load this assembly from a shadow copy: start the built exe itself.
        string exe = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "configurator.Tests.exe");
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (Process process = Process.Start(info))
        {
            // Output is read to the end before waiting, so a full pipe cannot block the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trim drops the trailing newline first, so "a\nb|1\n" yields "b|1".
            return output.Trim().Split('\n').Last();
        }
    }

    [Theory]
    [InlineData(612261696, 612261711, "0", "False")]
    [InlineData(612261735, 612261747, "1", "False")]
    [InlineData(612261640, 612261655, "-1", "True")]
    public void LaunchOption_SetsBusyIndexReadyAndTitle(int value, int suffix, string index, string ready)
    {
        // The option comes first and its value second; state[0] is the title.
        string[] state = Launch(StringTable.akg(612261819), StringTable.akg(value)).Split('|');
        Assert.EndsWith(StringTable.akg(suffix), state[0]);
        Assert.Equal(new[] { "True", index, ready }, state.Skip(1));
    }

    [Fact]
    public void LaunchOption_WithoutItsValueIsIgnored()
    {
        string[] state = Launch(StringTable.akg(612261819)).Split('|');
        Assert.Equal(new[] { "False", "-1", "False" }, state.Skip(1));
    }
}
