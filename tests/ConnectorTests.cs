using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class ConnectorTests : Session {
    [Fact]
    public void RefreshListsARunningApplication() {
        Connector c = Open();
        Process app = Run(Path.Combine(home, "app", "viewer"));
        Select(c, app.Id);
        Assert.Equal("viewer · PID " + app.Id + " · " + Path.Combine(home, "app", "viewer") + " 600", Field<ComboBox>(c, "apps").SelectedItem.ToString());
    }

    [Fact]
    public void SelfTestFailsOnAnAgentUnderTheSizeRule() {
        // Runs the built executable in its own process, so only its exit code is checked, with no
        // form or home of this test involved.
        using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Connector.exe"), "--self-test") { UseShellExecute = false })) {
            p.WaitForExit();
            Assert.Equal(1, p.ExitCode);
        }
    }

    [Fact]
    public void PairingByAnApprovedCodeIsRemembered() {
        Connector c = Open();
        Assert.Matches("^[0-9]{8}$", Pair(c));
        Assert.Equal("Paired securely. Select your application and Start sharing.", Status(c));
        Assert.True(File.Exists(Path.Combine(home, "device.bin")));
        c.Close();
        // A second form on the same home must find device.bin and start already paired, with the
        // pair button disabled.
        Connector again = Open();
        Assert.False(Field<Button>(again, "pair").Enabled);
        Assert.Equal("This computer is paired. Select an application and Start sharing.", Status(again));
    }

    [Fact]
    public void SharingAnswersEachRequestThroughTheAgent() {
        Connector c = Open();
        Pair(c);
        Process npd = Run(Path.Combine(home, "app", "NPD.exe"));
        Field<CheckBox>(c, "pdfEnabled").Checked = true;
        Share(c, npd.Id);
        byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<<>>\nendobj\n%%EOF\n");
        string file = Path.Combine(Field<TextBox>(c, "pdfFolder").Text, "report.pdf");
        File.WriteAllBytes(file, pdf);
        // Backdated five seconds, because the outbox leaves out files written just now, as
        // PdfOutboxTests shows.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(-5));

        // The pid comes from the agent's /state answer, while connector_version and reports are
        // only added by the connector.
        Dictionary<string, object> state = (Dictionary<string, object>)Ask("state", null)["data"];
        Assert.Equal(npd.Id, state["pid"]);
        Assert.Equal("responsive-1", state["connector_version"]);
        Dictionary<string, object> report = (Dictionary<string, object>)((IList)state["reports"])[0];
        Assert.Equal("report.pdf", report["name"]);
        // The report request must repeat the pid and generation from the state answer along with
        // the report id.
        Dictionary<string, object> content = (Dictionary<string, object>)Ask("report", new Dictionary<string, object> { { "id", report["id"] }, { "pid", npd.Id }, { "generation", state["generation"] } })["data"];
        Assert.Equal(Convert.ToBase64String(pdf), content["content"]);
        using (Image frame = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)Ask("frame", null)["data"])))) Assert.Equal(480, frame.Width);
        // The agent echoes the parsed form fields under received, so the F5 key shows that the
        // command reached it.
        Dictionary<string, object> command = (Dictionary<string, object>)Ask("command", new Dictionary<string, object> { { "key", "F5" } })["data"];
        Assert.Equal("F5", ((Dictionary<string, object>)command["received"])["key"]);
        Assert.Equal("Application unavailable or request rejected", Ask("upload", null)["error"]);

        // The agent process is looked up before Stop, because the test then waits up to 10 s for
        // it to exit.
        Process agent = Process.GetProcessById(Field<Process>(c, "agent").Id);
        Click(c, "stop");
        Assert.Equal("Sharing stopped. Your application stays open.", Status(c));
        Until(delegate { return agent.HasExited; }, 10);
    }

    [Fact]
    public void RemovingThePairingWhileSharingForgetsTheComputer() {
        Connector c = Open();
        string code = Pair(c);
        Share(c, Run(Path.Combine(home, "app", "viewer")).Id);
        Website("DELETE", "/api/pair/" + code, null);
        Until(delegate { return Status(c) == "Pairing removed. Connect this computer again."; }, 30);
        Assert.False(File.Exists(Path.Combine(home, "device.bin")));
    }

    [Fact]
    public void AutomaticSharingNeedsAnApplicationAndResumesOnlyASingleMatch() {
        Connector c = Open();
        CheckBox automatic = Field<CheckBox>(c, "autoShare");
        // With no application selected, checking the box must undo itself and leave a reason in
        // the status.
        Field<ComboBox>(c, "apps").SelectedIndex = -1;
        automatic.Checked = true;
        Assert.False(automatic.Checked);
        Assert.Equal("Automatic sharing not enabled: Select your application first.", Status(c));

        Pair(c);
        string exe = Path.Combine(home, "app", "viewer");
        Process first = Run(exe);
        Select(c, first.Id);
        automatic.Checked = true;
        Dictionary<string, object> saved = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(home, "sharing.json")));
        Assert.Equal(exe, saved["path"]);
        Assert.Equal(true, saved["automatic"]);
        c.Close();

        Connector resumed = Open();
        // Reopening with exactly one running copy of the saved path resumes sharing without a
        // click.
        Until(delegate { return Status(resumed).StartsWith("Connected · sharing viewer · PID " + first.Id); }, 30);
        resumed.Close();

        Process second = Run(exe);
        Connector choose = Open();
        Assert.Equal("Multiple copies of the saved application are open. Select one manually.", Status(choose));
        // With two matches nothing is chosen automatically, so no worker runs.
        Assert.False(Field<bool>(choose, "worker"));
        // The next timed try keeps the copy that the user picked.
        Select(choose, second.Id);
        // The status is cleared so the wait below can only end on the next timed try writing a new
        // one.
        Field<Label>(choose, "status").Text = "";
        Until(delegate { return Status(choose) != ""; }, 15);
        Assert.Equal(second.Id, Field<Dictionary<string, object>>(Field<ComboBox>(choose, "apps").SelectedItem, "data")["pid"]);
    }
}
