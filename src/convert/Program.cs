/*
 * Runs one SolidWorks job from command-line options. It starts a SolidWorks instance through COM
 * and opens the input document, then applies view, configuration and an optional rebuild. It then
 * either renders a JPG through PhotoView 360, exports with SaveAs, or packs the model into a
 * folder. Progress goes to the console as <<Level::message>> lines. A listener on a named pipe
 * receives an opened marker after opening, and a saved marker only when that first connection
 * worked and nothing failed. Normal completion and the outer catch both close all documents and
 * exit the instance.
 */
using CommandLine;
using System;
using System.IO.Pipes;
using System.IO;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

class Program
{
    /// <summary>
    /// Parsed options go to Run. Main returns void, so results are reported only through console
    /// and pipe output, not through the exit code.
    /// </summary>
    static void Main(string[] args)
    {
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed<Options>(options => Run(options))
            .WithNotParsed(errors => HandleParseErrors(errors));
    }

    /// <summary>
    /// Steps run in a fixed order: create the application, open the document, set view and
    /// configuration, optionally rebuild, announce on the pipe, produce output, optionally save the
    /// input, then close. The failed flag gates both the second pipe message and the success line.
    /// </summary>
    static void Run(Options options)
    {
        ISldWorks swApp = null;
        try
        {
            // Connect to SolidWorks application, or to the type SLDWORKS_TYPE names (the stand-in in stubs/)
            string swType = Environment.GetEnvironmentVariable("SLDWORKS_TYPE");
            // Type.GetType is called with throwOnError true, so an unknown SLDWORKS_TYPE value
            // throws into the outer catch instead of falling back to the ProgID.
            swApp = Activator.CreateInstance(swType != null ? Type.GetType(swType, true) : Type.GetTypeFromProgID("SldWorks.Application." + options.swv)) as ISldWorks;
            if (swApp == null)
            {
                Console.WriteLine("<<Error::Failed to create SolidWorks Application instance.>>");
                return;
            }

            // This one flag drives window visibility, Silent opening and whether the final render
            // is shown on screen before RenderToFile.
            bool hidden = options.Hidden == "true";

            swApp.Visible = !hidden;

            // Load the file that was opened via SolidWorks
            IDocumentSpecification swDocSpec = swApp.GetOpenDocSpec(options.InputFilePath) as IDocumentSpecification;
            swDocSpec.ReadOnly = !options.write;
            swDocSpec.Silent = hidden;
            swDocSpec.LightWeight = options.light;

            // Modify the opened document:
            // https://help.solidworks.com/2022/English/api/sldworksapiprogguide/OLE_Overview/Opening_Indicated_Document_Using_Open_Dialog_Box.htm
            IModelDoc2 swModel = swApp.OpenDoc7(swDocSpec);

            // On open failure the SolidWorks instance is exited before returning.
            if (swModel == null)
            {
                Console.WriteLine("<<Error::Failed to open the input file: " + options.InputFilePath + ">>");
                swApp.ExitApp();
                return;
            }

            // camera view
            try
            {
                // An empty --view skips the named-view call. A view name that throws only logs a
                // warning, and zoom-to-fit still runs.
                if (options.View.Length > 0)
                {
                    swModel.ShowNamedView2(options.View, -1);
                    Console.WriteLine("<<Info::Changed view: " + options.View + ">>");
                }
            }
            catch (Exception)
            {
                Console.WriteLine("<<Warn::Failed to change view: " + options.View + ">>");
            }
            swModel.ViewZoomtofit2();

            // rebuildOnLoad
            // https://help.solidworks.com/2022/english/api/sldworksapiprogguide/Performance/Rebuild_On_Load_Setting.htm
            int swRebuildOnLoadConst = 198;
            swModel.SetUserPreferenceToggle(swRebuildOnLoadConst, true);

            // A false return is only logged as a warning, and the job continues with whatever
            // configuration is active.
            if (!swModel.ShowConfiguration2(options.configuration))
            {
                Console.WriteLine("<<Warn::Failed to change configuration: " + options.configuration + ">>");
            }
            else
            {
                Console.WriteLine("<<Info::Changed Configuration: " + options.configuration + ">>");
            }

            if (options.rebuild)
            {
                // A false result is logged as an error but does not set failed, so export still
                // proceeds.
                bool rebuilt = swModel.ForceRebuild3(false);

                var eqnMgr = swModel.GetEquationMgr();

                if (!rebuilt)
                {
                    Console.WriteLine("<<Error::Rebuilding {0}>>", options.InputFilePath);
                }
            }

            // Export the file to the desired output format
            int errors = -1;
            // Both start at -1 and are passed by ref to each SaveAs. The export and the --save
            // step reuse them, so a logged error code comes from the most recent SaveAs call.
            int warnings = -1;

            bool pipeConnected = false;
            bool failed = false;

            // Create the named pipe client
            using (var pipeStream = new NamedPipeClientStream(".", options.PipeName, PipeDirection.Out))
            {
                // Only a TimeoutException after the 1000 ms wait is handled here, leaving
                // pipeConnected false. Other exceptions from Connect reach the outer catch and end
                // the job.
                try
                {
                    pipeStream.Connect(1000); // Connect to the server with a timeout of 1000ms

                    // Write the status to the named pipe
                    var writer = new StreamWriter(pipeStream);
                    writer.WriteLine("<<File::opened>>");
                    writer.Flush();

                    // Set only after the flush succeeds; the later saved message is attempted only
                    // when this first message went through.
                    pipeConnected = true;
                }
                catch (TimeoutException)
                {
                    // Handle connection timeout
                    Console.WriteLine("<<Debug::IPC error:timeout>>");
                }
            }

            // The suffix check is case-sensitive. For example, "out.JPG" with renderer
            // "photoview", or "out.jpg" with renderer "0", is exported through SaveAs rather than
            // rendered.
            if (!options.pack && options.OutputFilePath.EndsWith(".jpg") && options.renderer == "photoview")
            {
                // load photoview 360
                // https://help.solidworks.com/2022/English/api/sldworksapi/SOLIDWORKS.Interop.sldworks~SOLIDWORKS.Interop.sldworks.ISldWorks~GetRayTraceRenderer.html
                RayTraceRenderer pv360 = (RayTraceRenderer)swApp.GetRayTraceRenderer(1);

                if (pv360 == null)
                {
                    // GetRayTraceRenderer may return null the first time it is called,
                    // so the add-in is loaded and the renderer requested again.
                    swApp.LoadAddIn("PhotoView 360");
                    pv360 = (RayTraceRenderer)swApp.GetRayTraceRenderer(1);
                }

                RayTraceRendererOptions pv360ops = pv360.RayTraceRendererOptions;

                pv360ops.IncludeAnnotationsInRendering = true;
                pv360ops.DirectCaustics = false; // not valid for gpu renderer
                // The view aspect ratio is turned off so the explicit width and height apply.
                // Those strings go through int.Parse, and a non-numeric value throws into the
                // outer catch.
                pv360ops.UseSolidWorksViewAspectRatio = false;
                pv360ops.ImageWidth = int.Parse(options.width);
                pv360ops.ImageHeight = int.Parse(options.height);
                pv360ops.ImageFormat = 7;
                pv360ops.PreviewRenderQuality = 0;
                // The same --quality string sets both preview and final render quality.
                pv360ops.PreviewRenderQuality = int.Parse(options.quality);
                // https://help.solidworks.com/2022/English/api/photoview360sdk/photoview360.chm::/PV_RayTracing/AddinBasics/RayTraceRendererOptions.htm
                pv360ops.FinalRenderQuality = int.Parse(options.quality);
                pv360ops.IncludeAnnotationsInRendering = true;

                Console.WriteLine(string.Format("<<Render width={0} | height={1} | quality={2}>>", options.width, options.height, options.quality));

                // The final render is shown only when the window is visible. RenderToFile runs in
                // both cases, and its result alone decides failed here.
                if (!hidden)
                {
                    pv360.InvokeFinalRender();
                }
                Console.WriteLine(string.Format("<<Info::Rendering '{0}' to '{1}'>>", options.InputFilePath, options.OutputFilePath));
                bool rendered = pv360.RenderToFile(options.OutputFilePath, int.Parse(options.width), int.Parse(options.height));

                if (!rendered)
                {
                    Console.WriteLine(string.Format("<<Error::Failed to render '{0}' to '{1}'.>>", options.InputFilePath, options.OutputFilePath));
                    failed = true;
                }
                else
                {
                    Console.WriteLine(string.Format("<<Info::Rendered '{0}' to '{1}'>>", options.InputFilePath, options.OutputFilePath));
                }
            }
            else
            {
                // With --pack nothing is rendered or exported here; the pack branch below writes
                // the output.
                if (!options.pack)
                {
                    if (!swModel.Extension.SaveAs(options.OutputFilePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings))
                    {
                        Console.WriteLine(string.Format("<<Error::Failed to export '{0}' to '{1}'. Error code: {2}>>", options.InputFilePath, options.OutputFilePath, errors));
                        failed = true;
                    }
                }
            }

            // --save overwrites the input path in the current version after export, and is skipped
            // for --pack.
            if (!options.pack && options.save)
            {
                if (!swModel.Extension.SaveAs(options.InputFilePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings))
                {
                    Console.WriteLine(string.Format("<<Error::Failed to Save '{0}' to '{1}'. Error code: {2}>>", options.InputFilePath, options.InputFilePath, errors));
                    failed = true;
                }
            }

            if (options.pack)
            {
                ModelDocExtension swModelDocExt = swModel.Extension;

                // These pack settings are fixed rather than taken from options. Drawings,
                // simulation results, toolbox and suppressed components are always included, and
                // files are flattened into one folder.
                bool FlattenToSingleFolder = true;
                bool IncludeToolboxComponents = true;
                bool IncludeDrawings = true;
                bool IncludeSimulationResults = true;
                bool IncludeSuppressed = true;

                PackAndGo swPackAndGo = (PackAndGo)swModelDocExt.GetPackAndGo();

                // Set component information
                swPackAndGo.IncludeDrawings = IncludeDrawings;
                swPackAndGo.IncludeSimulationResults = IncludeSimulationResults;
                swPackAndGo.IncludeToolboxComponents = IncludeToolboxComponents;
                swPackAndGo.IncludeSuppressed = IncludeSuppressed;

                // Set 'save to folder' path
                bool boolstatus = false;
                int[] status = null;

                swPackAndGo.FlattenToSingleFolder = FlattenToSingleFolder;
                // For Pack and Go, OutputFilePath is used as the destination folder rather than a
                // file name.
                boolstatus = swPackAndGo.SetSaveToName(true, options.OutputFilePath);

                // Rename references
                // https://forum.solidworks.com/thread/158898?tstart=0
                // https://help.solidworks.com/2020/english/api/sldworksapi/Pack_and_Go_Set_New_References_Example_CSharp.htm?id=470b601e9afd42c7b015d0bf485a0a78#Pg1
                int documentCount = swPackAndGo.GetDocumentNamesCount();
                object documentStatus;
                object refs;
                var docsarr = new object[documentCount - 1];
                int i = 0;

                // References are referenced to paths, thus this works too for sldprt, slddrw but not sldasm
                // https://help.solidworks.com/2022/english/api/sldworksapiprogguide/Overview/Layer_Library.htm
                // https://help.solidworks.com/2022/english/api/sldworksapi/SOLIDWORKS.Interop.sldworks~SOLIDWORKS.Interop.sldworks.IPackAndGo~SetDocumentSaveToNames.html

                boolstatus = swPackAndGo.GetDocumentSaveToNames(out refs, out documentStatus); //gets current paths and refs and returns them as tables

                docsarr = (object[])refs;
                if (docsarr != null)
                {
                    // Each reference keeps only its file name and is placed under the output
                    // folder. For example, "asm\bracket.sldprt" with output "out" becomes
                    // "out\bracket.sldprt". Two documents with the same file name map to the same
                    // new path.
                    for (i = 0; i <= docsarr.GetUpperBound(0); i++)
                    {
                        // Extract the filename from the relative path
                        string fileName = Path.GetFileName((string)docsarr[i]);

                        // Join the selected destination folder path with the extracted filename
                        string newPath = Path.Combine(options.OutputFilePath, fileName);

                        // Replace the old path with the new one
                        docsarr[i] = newPath;

                        Console.WriteLine("   The new path is: " + docsarr[i]);
                    }
                }

                boolstatus = swPackAndGo.SetDocumentSaveToNames(docsarr); //sets them back into docs
                status = (int[])swModelDocExt.SavePackAndGo(swPackAndGo);

                // A status other than 0 is a document that was not saved
                if (Array.Exists(status, s => s != 0))
                {
                    Console.WriteLine(string.Format("<<Error::Failed to pack '{0}' to '{1}'.>>", options.InputFilePath, options.OutputFilePath));
                    failed = true;
                }
            }

            // A fresh connection is needed because the first pipe stream was disposed at the end
            // of its using block.
            if (pipeConnected && !failed)
            {
                // Create the named pipe client
                using (var pipeStream = new NamedPipeClientStream(".", options.PipeName, PipeDirection.Out))
                {
                    try
                    {
                        pipeStream.Connect(1000); // Connect to the server with a timeout of 1000ms

                        // Write the status to the named pipe
                        var writer = new StreamWriter(pipeStream);
                        writer.WriteLine("<<File:saved>>");
                        writer.Flush();
                    }
                    catch (TimeoutException)
                    {
                        // Handle connection timeout
                        Console.WriteLine("<<Debug::IPC error:timeout>>");
                    }
                }
            }

            if (!failed)
            {
                Console.WriteLine("<<Info::Conversion successful. Output file saved to: " + options.OutputFilePath + " >>");
            }
            // Reached after both success and logged failures, so the instance is closed either
            // way. The success line above is the only console sign of a clean run.
            swApp.CloseAllDocuments(true);
            swApp.ExitApp();
        }
        catch (Exception ex)
        {
            // Any exception not handled above ends the job here, including int.Parse format errors
            // and COM failures. Cleanup runs only if the instance was created.
            Console.WriteLine("<<Error::An error occurred: " + ex.Message + ">>");
            if (swApp != null)
            {
                swApp.CloseAllDocuments(true);
                swApp.ExitApp();
            }
        }
    }

    /// <summary>
    /// The parser's error list is not inspected. Any parse failure yields this single line, and Run
    /// is never called.
    /// </summary>
    static void HandleParseErrors(System.Collections.Generic.IEnumerable<Error> errors)
    {
        Console.WriteLine("Failed to parse command-line arguments.");
    }
}
