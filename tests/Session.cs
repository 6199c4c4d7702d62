using System;
using System.IO;
using DevEnv;
using Xunit;

// The add-in keeps its DTE and its options in static fields, as it does inside Visual Studio.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebReports8.Tests
{
    /// <summary>The stand-in host started on a new, lower-case project folder.</summary>
    public sealed class Session : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "wr" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        private readonly StringWriter output = new StringWriter();
        private Host host;

        /// <summary>The host that runs now.</summary>
        public Host Host { get { return host; } }

        public Session()
        {
            Directory.CreateDirectory(Folder);
            Restart();
        }

        /// <summary>Closes the host, if it runs, and starts it again on the same folder.</summary>
        public void Restart()
        {
            if (host != null) host.Close();
            host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebReports8.AddIn"), Folder, output);
        }

        /// <summary>What the host printed for the typed line.</summary>
        public string Run(string line)
        {
            output.GetStringBuilder().Clear();
            host.Line(line);
            return output.ToString();
        }

        /// <summary>Writes a file below the project folder, last written the given number of days after 2020-01-01.</summary>
        public string Write(string name, string text, int day = 0)
        {
            string file = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            File.SetLastWriteTime(file, new DateTime(2020, 1, 1).AddDays(day));
            return file;
        }

        public void Dispose()
        {
            host.Close();
            Directory.Delete(Folder, true);
        }
    }
}
