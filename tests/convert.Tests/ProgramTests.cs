using System;
using System.IO;
using System.Reflection;
using Xunit;

// Runs the program's own Main, as its users do, and reads what it prints.
// One class, so that tests sharing the console never run at once.
public class ProgramTests
{
    static string Run(params string[] args)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assembly.Load("convert").EntryPoint.Invoke(null, new object[] { args });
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
        Assert.DoesNotContain("Failed to parse", Run("-s", "in.sldprt", "-t", "out.step"));
        Assert.DoesNotContain("Failed to parse", Run("-s", "in.sldprt", "-t", "out.step", "-h", "false"));
    }
}
