using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// A catalog of the assemblies in a folder that skips files that are not assemblies or whose
    /// types cannot be loaded, so one bad add-in does not stop the others.
    /// </summary>
    public class SafeDirectoryCatalog : ComposablePartCatalog
    {
        private readonly AggregateCatalog catalog = new AggregateCatalog();

        public SafeDirectoryCatalog(string directory)
        {
            foreach (string file in Directory.EnumerateFiles(directory, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    var assemblyCatalog = new AssemblyCatalog(Assembly.LoadFrom(file));
                    // Reading the parts loads the types, which is where a broken add-in fails.
                    if (assemblyCatalog.Parts.ToList().Count > 0)
                    {
                        catalog.Catalogs.Add(assemblyCatalog);
                    }
                }
                catch (Exception e) when (e is ReflectionTypeLoadException || e is BadImageFormatException || e is FileLoadException)
                {
                    Logger.Instance.Log.Warn("Add-in not loaded: " + file, e);
                }
            }
        }

        public override IQueryable<ComposablePartDefinition> Parts
        {
            get { return catalog.Parts; }
        }

        public override IEnumerable<Tuple<ComposablePartDefinition, ExportDefinition>> GetExports(ImportDefinition definition)
        {
            return catalog.GetExports(definition);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                catalog.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
