/*
 * Declares the command-line switches that the CommandLine parser binds into an Options instance,
 * which Program.Run reads to drive a single SolidWorks open, then render, export or pack job.
 */
using CommandLine;

class Options
{
    [Option('s', "source", Required = true, HelpText = "Input file path")]
    public string InputFilePath { get; set; }

    [Option('t', "target", Required = true, HelpText = "Output file path")]
    public string OutputFilePath { get; set; }

    [Option('c', "configuration", Required = false, HelpText = "SolidWorks configuration name", Default = "Default")]
    public string configuration { get; set; }

    [Option('p', "pipeName", Required = false, HelpText = "Named pipe name for IPC", Default = "osr-cad")]
    public string PipeName { get; set; }

    [Option('v', "view", Required = false, HelpText = "Solidworks view", Default = "*Render")]
    public string View { get; set; }

    /// <summary>
    /// Kept as a string, and Run hides the window only when the value is exactly lowercase "true",
    /// so "True" or "yes" leave SolidWorks visible.
    /// </summary>
    [Option('h', "hidden", Required = false, HelpText = "Hide Solidworks window", Default = "true")]
    public string Hidden { get; set; }

    [Option('q', "quality", Required = false, HelpText = "Raytrace quality", Default = "0")]
    public string quality { get; set; }

    /// <summary>
    /// The default "0" never selects PhotoView: Run renders only when this equals "photoview"
    /// exactly and the target ends in ".jpg", and otherwise it exports with SaveAs.
    /// </summary>
    [Option('r', "renderer", Required = false, HelpText = "Renderer: photoview or solidworks", Default = "0")]
    public string renderer { get; set; }

    [Option('w', "width", Required = false, HelpText = "Width", Default = "1024")]
    public string width { get; set; }

    [Option("height", Required = false, HelpText = "Height", Default = "1024")]
    public string height { get; set; }

    /// <summary>
    /// Appended to "SldWorks.Application." to form the ProgID, so the default 30 requests
    /// "SldWorks.Application.30". It is ignored when SLDWORKS_TYPE is set.
    /// </summary>
    [Option("swv", Required = false, HelpText = "Solidworks Version, 30=2022", Default = 30)]
    public int swv { get; set; }

    [Option("write", Required = false, HelpText = "Open in write mode", Default = false)]
    public bool write { get; set; }

    [Option("rebuild", Required = false, HelpText = "Rebuild after opening", Default = false)]
    public bool rebuild { get; set; }

    [Option("light", Required = false, HelpText = "Open in Lightweight mode", Default = false)]
    public bool light { get; set; }

    [Option("save", Required = false, HelpText = "Save part/assembly", Default = false)]
    public bool save { get; set; }

    [Option("pack", Required = false, HelpText = "Pack and Go Assembly", Default = false)]
    public bool pack { get; set; }
}
