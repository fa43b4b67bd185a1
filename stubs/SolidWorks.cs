// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks and .swconst), not SolidWorks:
// SolidWorks is a Windows CAD system that can't run here. It holds only what convert calls, plainly:
// a document is the opened file's bytes, and saving, rendering and Pack and Go write files.
using System;
using System.IO;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        bool Visible { get; set; }
        object GetOpenDocSpec(string FileName);
        IModelDoc2 OpenDoc7(IDocumentSpecification Specification);
        object GetRayTraceRenderer(int Type);
        int LoadAddIn(string FileName);
        bool CloseAllDocuments(bool IncludeUnsaved);
        void ExitApp();
    }

    public class SldWorks : ISldWorks
    {
        bool photoView;

        // Instances started and not yet exited, as SolidWorks processes would be
        public static int Running;

        public SldWorks()
        {
            Running++;
        }

        public bool Visible { get; set; }

        public object GetOpenDocSpec(string FileName) => new DocumentSpecification { FileName = FileName };

        public IModelDoc2 OpenDoc7(IDocumentSpecification Specification) =>
            File.Exists(Specification.FileName) ? new ModelDoc2(Specification) : null;

        // Type 1 is PhotoView 360, there only once its add-in is loaded
        public object GetRayTraceRenderer(int Type) => Type == 1 && photoView ? new RayTraceRenderer() : null;

        public int LoadAddIn(string FileName)
        {
            if (FileName != "PhotoView 360")
            {
                return -1;
            }
            photoView = true;
            return 0;
        }

        /// <summary>
        /// Closes nothing, ignores IncludeUnsaved and always returns true. SolidWorks closes the
        /// open documents.
        /// </summary>
        public bool CloseAllDocuments(bool IncludeUnsaved) => true;

        /// <summary>
        /// Only lowers the count. SolidWorks' ExitApp shuts the application down.
        /// </summary>
        public void ExitApp()
        {
            Running--;
        }
    }

    public interface IDocumentSpecification
    {
        string FileName { get; set; }
        bool ReadOnly { get; set; }
        bool Silent { get; set; }
        bool LightWeight { get; set; }
    }

    public class DocumentSpecification : IDocumentSpecification
    {
        public string FileName { get; set; }
        public bool ReadOnly { get; set; }
        public bool Silent { get; set; }
        public bool LightWeight { get; set; }
    }

    public interface IModelDoc2
    {
        ModelDocExtension Extension { get; }
        void ShowNamedView2(string VName, int ViewId);
        void ViewZoomtofit2();
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        bool ShowConfiguration2(string ConfigurationName);
        bool ForceRebuild3(bool TopOnly);
        object GetEquationMgr();
    }

    // A document with one configuration, "Default", and no view to show
    public class ModelDoc2 : IModelDoc2
    {
        public ModelDoc2(IDocumentSpecification spec)
        {
            Extension = new ModelDocExtension(spec);
        }

        public ModelDocExtension Extension { get; }

        /// <summary>
        /// Empty here, as are ViewZoomtofit2 and SetUserPreferenceToggle below. SolidWorks changes
        /// the view, zoom and preference.
        /// </summary>
        public void ShowNamedView2(string VName, int ViewId)
        {
        }

        public void ViewZoomtofit2()
        {
        }

        public void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag)
        {
        }

        public bool ShowConfiguration2(string ConfigurationName) => ConfigurationName == "Default";

        /// <summary>
        /// Rebuilds nothing and always returns true.
        /// </summary>
        public bool ForceRebuild3(bool TopOnly) => true;

        public object GetEquationMgr() => new object();
    }

    public class ModelDocExtension
    {
        readonly IDocumentSpecification spec;
        readonly byte[] bytes;

        public ModelDocExtension(IDocumentSpecification spec)
        {
            this.spec = spec;
            bytes = File.ReadAllBytes(spec.FileName);
        }

        // Errors: 1 when Name's folder is missing, 2 when a read-only document is saved over its file
        public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings)
        {
            // Writes the opened file's bytes unchanged whatever Name's extension. Version, Options
            // and ExportData are ignored, and Warnings is never set. SolidWorks exports to the
            // format the extension names.
            string path = Path.GetFullPath(Name);
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Errors = 1;
            }
            else if (spec.ReadOnly && path == Path.GetFullPath(spec.FileName))
            {
                Errors = 2;
            }
            else
            {
                File.WriteAllBytes(path, bytes);
                Errors = 0;
            }
            return Errors == 0;
        }

        // A stand-in knows no references: the only document is the opened one
        public object GetPackAndGo() => new PackAndGo(Path.GetFullPath(spec.FileName));

        // Statuses: 0 saved, 1 failed
        public object SavePackAndGo(PackAndGo PackAndGo) => PackAndGo.Save();
    }

    public class PackAndGo
    {
        readonly string[] documents;
        object[] saveToNames;

        public PackAndGo(string document)
        {
            documents = new[] { document };
            saveToNames = new object[] { document };
        }

        public bool IncludeDrawings { get; set; }
        public bool IncludeSimulationResults { get; set; }
        public bool IncludeToolboxComponents { get; set; }
        public bool IncludeSuppressed { get; set; }
        public bool FlattenToSingleFolder { get; set; }

        public int GetDocumentNamesCount() => documents.Length;

        // Each document goes into the folder under its own file name
        public bool SetSaveToName(bool Flag, string SaveToName)
        {
            saveToNames = Array.ConvertAll(documents, d => (object)Path.Combine(SaveToName, Path.GetFileName(d)));
            return true;
        }

        public bool GetDocumentSaveToNames(out object DocumentNames, out object DocumentStatus)
        {
            DocumentNames = saveToNames.Clone();
            DocumentStatus = new int[documents.Length];
            return true;
        }

        public bool SetDocumentSaveToNames(object DocumentNames)
        {
            saveToNames = (object[])DocumentNames;
            return true;
        }

        // Copies each document to its save-to name
        internal int[] Save()
        {
            var status = new int[documents.Length];
            for (int i = 0; i < status.Length; i++)
            {
                try
                {
                    string to = Path.GetFullPath((string)saveToNames[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(documents[i], to, true);
                }
                catch (Exception)
                {
                    status[i] = 1;
                }
            }
            return status;
        }
    }

    public class RayTraceRenderer
    {
        public RayTraceRendererOptions RayTraceRendererOptions { get; } = new RayTraceRendererOptions();

        /// <summary>
        /// Renders nothing and always returns true.
        /// </summary>
        public bool InvokeFinalRender() => true;

        // A placeholder, no image: it records the size it was asked for
        public bool RenderToFile(string FileName, int Width, int Height)
        {
            try
            {
                File.WriteAllText(FileName, Width + "x" + Height);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class RayTraceRendererOptions
    {
        public bool IncludeAnnotationsInRendering { get; set; }
        public bool DirectCaustics { get; set; }
        public bool UseSolidWorksViewAspectRatio { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public int ImageFormat { get; set; }
        public int PreviewRenderQuality { get; set; }
        public int FinalRenderQuality { get; set; }
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1
    }
}
