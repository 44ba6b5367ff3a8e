/*
 * Runs the launcher end to end through Client and checks the result by Metwin.log, which the stub
 * application appends to each time it starts, so the log's presence proves the application ran.
 * Window texts are looked up by server path in WindowsAt. A first start and an -UPDATE run must
 * show both steps. A later start updates without showing step 1/2. A missing runapp entry or a
 * stopped server must still start the installed copy. Broken settings must show a message box and
 * start nothing.
 */
using System.IO;
using Xunit;

// One class, so that the tests run one after another: message boxes and windows are looked up by name.
public class LauncherTests
{
    [Fact]
    public void FirstStartInstallsAndStartsTheApplication()
    {
        using var client = new Client();
        client.Run();
        Client.WaitFor(() => File.Exists(client.Log), "Metwin.log");
        Assert.True(File.Exists(Path.Combine(client.Folder, "AppStart.config")));
        Assert.Contains("Schritt 1/2", client.WindowsAt["/RunApp2.dll"]);
        Assert.Contains("Schritt 2/2", client.WindowsAt["/Metwin.zip"]);
    }

    [Fact]
    public void CommentsAndEntriesWithoutKeyInTheSettingsAreSkipped()
    {
        using var client = new Client();
        // A comment and a clear element carry no key; the launcher must pass over both and still
        // reach step 2/2.
        client.Unkeyed = "<!-- update server --><clear />";
        client.Run();
        Client.WaitFor(() => File.Exists(client.Log), "Metwin.log");
        Assert.Contains("Schritt 2/2", client.WindowsAt["/Metwin.zip"]);
    }

    [Fact]
    public void LaterStartUpdatesSilentlyAndStartsTheApplication()
    {
        using var client = new Client();
        client.Install();
        // The installed executable becomes text that cannot run, so Metwin.log can only appear if
        // the package was unpacked over it before the start.
        File.WriteAllText(Path.Combine(client.Folder, "Metwin", "Metwin.exe"), "old version, does not run");
        client.Run();
        Client.WaitFor(() => File.Exists(client.Log), "Metwin.log");
        Assert.DoesNotContain("Schritt 1/2", client.WindowsAt["/RunApp2.dll"]);
        Assert.Contains("Metwin", client.WindowsAt["/Metwin.zip"]);
        Assert.Contains("Bitte warten ...", client.WindowsAt["/Metwin.zip"]);
    }

    [Fact]
    public void UpdateArgumentForcesTheVisibleUpdate()
    {
        using var client = new Client();
        client.Install();
        client.Run("-UPDATE");
        Client.WaitFor(() => File.Exists(client.Log), "Metwin.log");
        Assert.Contains("Schritt 1/2", client.WindowsAt["/RunApp2.dll"]);
        Assert.Contains("Schritt 2/2", client.WindowsAt["/Metwin.zip"]);
    }

    [Fact]
    public void WithoutRunappUpdateFailsAndTheInstalledApplicationStarts()
    {
        using var client = new Client();
        client.Install();
        client.Settings.Remove("runapp");
        client.Run();
        // The message box named after MetwinStart.exe is answered first; only then is the log
        // awaited.
        Client.AnswerMessageBox("MetwinStart.exe");
        Client.WaitFor(() => File.Exists(client.Log), "Metwin.log");
        Assert.Empty(client.WindowsAt);
    }

    [Fact]
    public void WhenTheServerIsDownTheInstalledApplicationStarts()
    {
        using var client = new Client();
        client.Install();
        // With the server stopped, the files laid by Install stay as they are and must start
        // unchanged.
        client.StopServer();
        client.Run();
        Client.WaitFor(() => File.Exists(client.Log), "Metwin.log");
    }

    // The server is down, so that the installed files stay as the test lays them.
    [Theory]
    [InlineData(null, "<Config><AppFolderName>Metwin</AppFolderName></Config>")]
    [InlineData("Missing.exe", "<Config><AppFolderName>Metwin</AppFolderName></Config>")]
    [InlineData("Metwin.exe", "<Config><AppFolderName>")]
    [InlineData("Metwin.exe", null)]
    public void WhatIsWrongIsShownAndNothingStarts(string exename, string appStartConfig)
    {
        using var client = new Client();
        client.Install();
        client.StopServer();
        string appStart = Path.Combine(client.Folder, "AppStart.config");
        if (appStartConfig == null) File.Delete(appStart); else File.WriteAllText(appStart, appStartConfig);
        if (exename == null) client.Settings.Remove("exename"); else client.Settings["exename"] = exename;
        // The launcher process is waited on until it exits before the message box is answered.
        client.Run().WaitForExit();
        Client.AnswerMessageBox("UPD2.exe");
        Client.WaitFor(() => Client.Windows().Length == 0, "message box closed");
        // No log means the stub application was never started.
        Assert.False(File.Exists(client.Log));
    }
}
