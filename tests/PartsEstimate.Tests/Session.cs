using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PartsEstimate.Tests
{
    /// <summary>Runs the example (the host stand-in) on a garage file and commands in a fresh
    /// working folder, as a new user would, so each run starts the mod anew.</summary>
    internal sealed class Session
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"));
        public string Garage = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "garage.json"));

        public Session() { Directory.CreateDirectory(Path.Combine(Dir, "UserData")); }

        public string UserFile(string name) { string p = Path.Combine(Dir, "UserData", name); return File.Exists(p) ? File.ReadAllText(p) : ""; }
        public void WriteUserFile(string name, string text) { File.WriteAllText(Path.Combine(Dir, "UserData", name), text); }

        /// <summary>The example's whole output for these commands.</summary>
        public string Run(string commands)
        {
            File.WriteAllText(Path.Combine(Dir, "garage.json"), Garage);
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            psi.ArgumentList.Add("garage.json");
            using Process p = Process.Start(psi);
            p.StandardInput.Write(commands);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, output);
            return output;
        }
    }
}
