/*
 * Runs the convert program's Main through reflection against the SolidWorks stub classes, then
 * checks both what it prints and the files it leaves behind. xUnit builds a new instance for each
 * test, so each test gets a fresh temporary folder holding part.SLDPRT with the text "part", and
 * its own pipe name. Because the stub copies a document's bytes, any exported, saved or packed
 * file should read "part", and a rendered one should read its requested size. SLDWORKS_TYPE is set
 * to the assembly-qualified name of the stub's SldWorks class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

// Runs the program's own Main on the SolidWorks stand-in, as its users do, and reads what it prints.
// One class, so that tests sharing the console and the environment never run at once.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// A random folder under the temp path, created when the test object is built and deleted with
    /// everything in it by Dispose.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so pipe names never collide between
    /// instances.
    /// </summary>
    readonly string pipe = "convert-tests-" + Guid.NewGuid().ToString("N");
    readonly string part;

    public ProgramTests()
    {
        Environment.SetEnvironmentVariable("SLDWORKS_TYPE", "SolidWorks.Interop.sldworks.SldWorks, SolidWorks.Interop");
        part = Path.Combine(dir, "part.SLDPRT");
        File.WriteAllText(part, "part");
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Console.Out is swapped for a StringWriter and restored in the finally block, even when Main
    /// throws out of Invoke. The captured text is returned only when Main returns normally.
    /// </summary>
    string Run(params string[] args)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            // Every run gets this instance's pipe name. Only TellsThePipe listens on it, so the
            // other tests see the IPC timeout message.
            var withPipe = new List<string>(args) { "-p", pipe };
            Assembly.Load("convert").EntryPoint.Invoke(null, new object[] { withPipe.ToArray() });
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void ParsesCommandLine()
    {
        Assert.Contains("Failed to parse command-line arguments.", Run("-t", "out.step"));
        // without -q and -r, and with -h, the command line reaches the run
        Assert.Contains("Failed to open the input file", Run("-s", "in.sldprt", "-t", "out.step"));
        // "-h false" is passed explicitly, so this output must reach "Conversion successful".
        Assert.Contains("Conversion successful", Run("-s", part, "-t", Path.Combine(dir, "out.step"), "-h", "false"));
    }

    [Fact]
    public void Exports()
    {
        string target = Path.Combine(dir, "part.STEP");
        string output = Run("-s", part, "-t", target);
        Assert.Contains("Changed Configuration: Default", output);
        Assert.Contains("<<Debug::IPC error:timeout>>", output);
        Assert.Contains("Conversion successful", output);
        Assert.Equal("part", File.ReadAllText(target));

        Assert.Contains("Failed to open the input file", Run("-s", Path.Combine(dir, "missing.SLDPRT"), "-t", target));
        // The stub's SaveAs sets Errors to 1 when the target's folder does not exist.
        output = Run("-s", part, "-t", Path.Combine(dir, "missing", "part.STEP"));
        Assert.Matches("Failed to export .* Error code: 1", output);
        Assert.DoesNotContain("Conversion successful", output);
        // The stub's ShowConfiguration2 accepts only "Default".
        Assert.Contains("Failed to change configuration", Run("-s", part, "-t", target, "-c", "Other"));
    }

    [Fact]
    public void Renders()
    {
        string target = Path.Combine(dir, "part.jpg");
        string output = Run("-s", part, "-t", target, "-r", "photoview", "-w", "640", "--height", "480", "-q", "2");
        Assert.Contains("<<Render width=640 | height=480 | quality=2>>", output);
        Assert.Contains("<<Info::Rendered", output);
        Assert.Equal("640x480", File.ReadAllText(target));

        // Writing into a missing folder makes the stub's RenderToFile catch the exception and
        // return false.
        output = Run("-s", part, "-t", Path.Combine(dir, "missing", "part.jpg"), "-r", "photoview");
        Assert.Contains("Failed to render", output);
        Assert.DoesNotContain("Conversion successful", output);

        // a failed run still exits SolidWorks
        Assert.Contains("An error occurred", Run("-s", part, "-t", target, "-r", "photoview", "-w", "wide"));
        // Running is static, counting each constructed SldWorks minus each ExitApp across every
        // run so far, so zero means all of them were exited.
        Assert.Equal(0, SolidWorks.Interop.sldworks.SldWorks.Running);
    }

    [Fact]
    public void SavesInPlace()
    {
        string target = Path.Combine(dir, "part.STEP");
        // Year 2000 marks the file, so any rewrite shows up as a different year.
        File.SetLastWriteTimeUtc(part, new DateTime(2000, 1, 1));
        // The stub's SaveAs fails only for a missing folder or for a read-only document written
        // over its own file. Here the folder exists.
        string output = Run("-s", part, "-t", target, "--save");
        Assert.Contains("Failed to Save", output);
        Assert.DoesNotContain("Conversion successful", output);
        Assert.Equal(2000, File.GetLastWriteTimeUtc(part).Year);

        Assert.DoesNotContain("Failed to Save", Run("-s", part, "-t", target, "--save", "--write"));
        Assert.NotEqual(2000, File.GetLastWriteTimeUtc(part).Year);
    }

    [Fact]
    public void PacksIntoFolder()
    {
        string folder = Path.Combine(dir, "packed");
        string copy = Path.Combine(folder, "part.SLDPRT");
        Assert.Contains("The new path is: " + copy, Run("-s", part, "-t", folder, "--pack"));
        Assert.Equal("part", File.ReadAllText(copy));

        // a file where the folder should be
        string output = Run("-s", part, "-t", part, "--pack");
        Assert.Contains("Failed to pack", output);
        Assert.DoesNotContain("Conversion successful", output);
    }

    [Fact]
    public void TellsThePipe()
    {
        // one server instance for each of the program's two connections
        Task<string[]> Export(string target)
        {
            // Both instances share a limit of 2. ConvertAll serves them in order, so the first
            // line read is from the first connection.
            var servers = new[] { new NamedPipeServerStream(pipe, PipeDirection.In, 2), new NamedPipeServerStream(pipe, PipeDirection.In, 2) };
            Task<string[]> read = Task.Run(() => Array.ConvertAll(servers, server =>
            {
                using (server)
                {
                    server.WaitForConnection();
                    return new StreamReader(server).ReadLine();
                }
            }));
            // Run blocks the test thread while the reading task serves connections in the
            // background.
            Assert.DoesNotContain("IPC error", Run("-s", part, "-t", target));
            return read;
        }

        Task<string[]> lines = Export(Path.Combine(dir, "part.STEP"));
        Assert.True(lines.Wait(5000));
        Assert.Equal(new[] { "<<File::opened>>", "<<File:saved>>" }, lines.Result);

        // a failed export is not told as saved: the second instance is never connected
        lines = Export(Path.Combine(dir, "missing", "part.STEP"));
        // The second server is still waiting for a connection after a second.
        Assert.False(lines.Wait(1000));
        // Connecting and closing a client ends that wait, so the task finishes and the servers are
        // disposed. Without this, the task would block forever.
        using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
        {
            client.Connect(1000);
        }
        Assert.True(lines.Wait(5000));
    }
}
