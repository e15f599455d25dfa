using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The runtime's stand-in shares one X display; its windows take the focus one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the runtime's stand-in (stubs/wrun32) the way a user does, in a folder of its own that
/// holds it with both parts, the native stand-ins and the guest assembly, and makes calls through
/// its input, one line each.
/// </summary>
sealed class Runtime : IDisposable
{
    static string Setting(string key)
    {
        return typeof(Runtime).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
    }

    static readonly string Data = Setting("DataFolder");
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "wrun32-" + Guid.NewGuid().ToString("N"));
    Process process;
    readonly StringBuilder errors = new StringBuilder();

    public Runtime()
    {
        Directory.CreateDirectory(Folder);
        foreach (string file in Directory.GetFiles(Setting("RuntimeFolder")))
        {
            if (new[] { ".exe", ".dll", ".so", ".config" }.Contains(Path.GetExtension(file)))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        }
        Place("bin/Guest.dll", "").Place("bin/GuestExtra.netmodule", "");
    }

    /// <summary>Copies a file of tests/data into the given folder under the module folder.</summary>
    public Runtime Place(string file, string folder)
    {
        string target = Path.Combine(Folder, folder);
        Directory.CreateDirectory(target);
        File.Copy(Path.Combine(Data, file), Path.Combine(target, Path.GetFileName(file)), true);
        return this;
    }

    public Runtime Start(string mode)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "wrun32.exe " + mode)
        {
            WorkingDirectory = Folder,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        process = Process.Start(start);
        process.ErrorDataReceived += (sender, e) => errors.AppendLine(e.Data);
        process.BeginErrorReadLine();
        return this;
    }

    /// <summary>Makes one call; ' stands for " in the line and in the reply's items.</summary>
    public Reply Call(string line)
    {
        process.StandardInput.WriteLine(line.Replace('\'', '"'));
        Task<string> reply = process.StandardOutput.ReadLineAsync();
        Assert.True(reply.Wait(30000) && reply.Result != null, "no reply to " + line + "\n" + errors);
        return new Reply(reply.Result);
    }

    public void Dispose()
    {
        if (process != null)
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(10000))
                process.Kill();
        }
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>One line of the stand-in's output: the call, =&gt; return, out:, items:, error:.</summary>
sealed class Reply
{
    public readonly string Call, Return, Out, Items, Error;

    public Reply(string line)
    {
        string[] fields = line.Split('\t').Concat(new[] { "", "", "", "" }).ToArray();
        Call = fields[0];
        Return = After(fields[1], "=> ").Replace('"', '\'');
        Out = After(fields[2], "out:").Trim();
        Items = After(fields[3], "items:").Trim().Replace('"', '\'');
        Error = After(fields[4], "error: ").Trim('"');
    }

    static string After(string field, string label)
    {
        return field.StartsWith(label) ? field.Substring(label.Length) : field;
    }

    public override string ToString()
    {
        return Call + " => " + Return + " out: " + Out + " items: " + Items + " error: " + Error;
    }
}
