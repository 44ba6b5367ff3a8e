/*
 * Sets up a temporary client folder holding the built launcher, runs it under mono with a
 * generated config, and serves the updater library and package from a local HTTP listener. The
 * constructor picks a free loopback port, points runapp at it and starts Serve on a background
 * task. Run rewrites the config from Unkeyed and Settings on each call, so changes to either
 * before Run take effect. Dispose ends leftover processes, closes the server and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

// A client folder with the built launcher, and the update server serving RunApp2.dll and Metwin.zip
// on a free port of 127.0.0.1. For each request the server notes the names of the windows shown then.
sealed class Client : IDisposable
{
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    /// <summary>
    /// With the test output at tests/bin/&lt;configuration&gt;/&lt;framework&gt;, four parents up
    /// reaches the root; Built reuses that configuration name and reads from each project's net48
    /// output.
    /// </summary>
    static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;
    static string Built(string project, string file) =>
        Path.Combine(Root, project, "bin", Output.Parent.Name, "net48", file);
    public static readonly string Package = Built("stubs/Metwin", "Metwin.zip");

    readonly string dir = Directory.CreateTempSubdirectory("metwin").FullName;
    readonly HttpListener server = new HttpListener();
    public string Folder => Path.Combine(dir, "client");
    public string Log => Path.Combine(Folder, "Metwin", "Metwin.log");
    public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
    public readonly Dictionary<string, string[]> WindowsAt = new Dictionary<string, string[]>();
    // Written into appSettings before the settings: comments and entries with no key or value.
    public string Unkeyed = "";

    public Client()
    {
        Directory.CreateDirectory(Folder);
        File.Copy(Built("src", "MetwinStart.exe"), Path.Combine(Folder, "MetwinStart.exe"));
        // Binding to port 0 lets the system pick a free port; the probe is stopped so the listener
        // can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Settings["runapp"] = $"http://127.0.0.1:{port}/RunApp2.dll";
        Settings["regkey"] = "Metwin";
        Settings["exename"] = "Metwin.exe";
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        Task.Run(Serve);
    }

    void Serve()
    {
        // Keys such as "/RunApp2.dll" and "/Metwin.zip" match the request's AbsolutePath directly;
        // any other path gets 404.
        var files = new[] { Built("stubs/RunApp2", "RunApp2.dll"), Package }.ToDictionary(f => "/" + Path.GetFileName(f));
        try
        {
            while (true)
            {
                var context = server.GetContext();
                string path = context.Request.Url.AbsolutePath;
                // Taken before the response is written, so it shows the windows open while the
                // launcher waited for this file; a repeated request for the same path replaces the
                // earlier list.
                WindowsAt[path] = Windows();
                context.Response.StatusCode = files.ContainsKey(path) ? 200 : 404;
                if (files.ContainsKey(path)) context.Response.OutputStream.Write(File.ReadAllBytes(files[path]));
                context.Response.Close();
            }
        }
        catch (Exception) when (!server.IsListening) { }
    }

    public void StopServer() => server.Close();

    // As a first start leaves it: the updater library and the package's files.
    public void Install()
    {
        File.Copy(Built("stubs/RunApp2", "RunApp2.dll"), Path.Combine(Folder, "RunApp2.dll"));
        // Overwrite is true, so files already in the folder are replaced.
        ZipFile.ExtractToDirectory(Package, Folder, true);
    }

    // Starts `mono MetwinStart.exe args` in the client folder, as a user does.
    public Process Run(params string[] args)
    {
        // Unkeyed is inserted as raw text ahead of the add elements.
        File.WriteAllText(Path.Combine(Folder, "MetwinStart.exe.config"),
            "<configuration><appSettings>" + Unkeyed +
            string.Concat(Settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) +
            "</appSettings></configuration>");
        var info = new ProcessStartInfo("mono") { WorkingDirectory = Folder };
        info.ArgumentList.Add("MetwinStart.exe");
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    public static void WaitFor(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException(what);
            Thread.Sleep(200);
        }
    }

    // Presses Return in the message box of the running exe (its title is the exe's file name).
    public static void AnswerMessageBox(string title)
    {
        string window = null;
        // Anchors make the title match exactly; polls every 200 ms and throws after 60 seconds.
        WaitFor(() => (window = Xdotool("search", "--name", $"^{title}$").FirstOrDefault()) != null, title);
        Xdotool("key", "--window", window, "Return");
    }

    /// <summary>
    /// The pattern "." matches any non-empty name, and %@ applies getwindowname to every window
    /// found, one name per line.
    /// </summary>
    public static string[] Windows() => Xdotool("search", "--name", ".", "getwindowname", "%@");

    static string[] Xdotool(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    public void Dispose()
    {
        // pkill -f matches against full command lines, so it ends processes whose command line
        // contains the temp folder path.
        Process.Start("pkill", new[] { "-f", dir }).WaitForExit();
        server.Close();
        Directory.Delete(dir, true);
    }
}
