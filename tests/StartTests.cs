using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

/// <summary>Registering and reconnecting, run as a user runs it: the server stand-in and example/ as processes.</summary>
public class StartTests
{
    [Fact]
    public void NewAppGetsAnIdAndARestartReconnectsWithIt()
    {
        string serverFolder = Directory.CreateTempSubdirectory().FullName;
        string appFolder = Directory.CreateTempSubdirectory().FullName;
        string address = AppFixture.FreeAddress();
        File.WriteAllText(Path.Combine(appFolder, "config.json"), "{\"wsUrl\":\"ws://" + address + "\"}");

        using Process server = Start("Server.dll", serverFolder, "--urls http://" + address);
        try
        {
            Expect(server, "Control server on");
            // The first start has no appId and registers; the second reuses the saved one.
            foreach (string answer in new[] { "App #1: 1", "App #1: OK" })
            {
                using Process app = Start("Example.dll", appFolder, "");
                Expect(app, "App: #1");
                Expect(server, answer);
                app.Kill();
                app.WaitForExit();
                Assert.Contains("\"appId\": \"1\"", File.ReadAllText(Path.Combine(appFolder, "config.json")));
            }
        }
        finally
        {
            // This runs even when an assertion fails, so the server process is not left running.
            server.Kill();
        }
    }

    private static Process Start(string program, string folder, string args) =>
        Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program) + " " + args)
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });

    private static void Expect(Process process, string text)
    {
        // Each call reads on from where the previous one stopped, so the expected texts must
        // appear in this order.
        Task<bool> found = Task.Run(() =>
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
                if (line.Contains(text))
                    return true;
            return false;
        });
        // Wait gives up after 20 seconds, and Result is read only when the reader finished, so a
        // silent process fails here instead of hanging the test.
        Assert.True(found.Wait(TimeSpan.FromSeconds(20)) && found.Result, "no \"" + text + "\"");
    }
}
