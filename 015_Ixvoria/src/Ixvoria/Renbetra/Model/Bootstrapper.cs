using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;


namespace Ixvoria.Renbetra.Model
{
    public class Bootstrapper
    {
        #region Properties

        /// <summary>
        /// Static and shared by every instance; assemblies must be added before
        /// ConfigureAggregateCatalog runs, since later additions are not picked up by an existing
        /// catalog.
        /// </summary>
        private static List<System.Reflection.Assembly> assembliesForCatalog = new List<Assembly>();


        /// <summary>
        /// This contains all exported parts.
        /// </summary>
        public AggregateCatalog AggregateCatalog { get; protected set; }

        /// <summary>
        /// This is the MEF container.
        /// </summary>
        public CompositionContainer Container { get; protected set; }

        /// <summary>
        /// Collection of all IdentifierService Services imported from the container.
        /// </summary>
        [ImportMany]
        public System.Collections.ObjectModel.Collection<IIdentifierService> AllIdentifierServices { get; set; }

        /// <summary>
        /// This identifier service will be the one that will be used by the application.
        /// </summary>
        public IIdentifierService IdentifierService { get; set; }

        #endregion



        /// <summary>
        /// All of the assemblies that should be adding to the MEF catalog.
        /// </summary>
        public static List<Assembly> AssembliesForCatalog
        {
            get
            {
                return Bootstrapper.assembliesForCatalog;
            }
        }

        #region Singleton
        private static volatile Bootstrapper instance = null;
        private static object padlock = new object();
        public static Bootstrapper Current
        {
            get
            {
                // Double-checked locking: the volatile field lets the unlocked check see a fully
                // constructed instance, and the second check inside the lock stops two threads
                // from each creating one.
                if (Bootstrapper.instance == null)
                {
                    lock (padlock)
                    {
                        if (Bootstrapper.instance == null)
                        {
                            // Construction does no composition; callers must still run
                            // ConfigureAggregateCatalog and InitializeContainer before GetInstance
                            // returns anything.
                            Bootstrapper.instance = new Bootstrapper();
                        }
                    }
                }

                return Bootstrapper.instance;
            }
        }
        #endregion

        #region TaskScheduler
        private TaskScheduler uiTaskScheduler;
        /// <summary>
        /// Will hold the ui thread's task scheduler.  Should be created on load.
        /// </summary>
        public TaskScheduler UiTaskScheduler
        {
            get { return uiTaskScheduler; }
            set { uiTaskScheduler = value; }
        }
        #endregion
        /// <summary>
        /// Configures the aggregate catalog.
        /// </summary>
        public void ConfigureAggregateCatalog()
        {
            this.AggregateCatalog = new AggregateCatalog();
            System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            //If it is null that is ok.
            if (entryAssembly != null)
            {
                this.AggregateCatalog.Catalogs.Add(new AssemblyCatalog(entryAssembly));
            }

            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            if (executingAssembly != null)
            {
                //All exports in this assembly.
                this.AggregateCatalog.Catalogs.Add(new AssemblyCatalog(executingAssembly));
            }

            //This assembly is specific to plugin that allows the mapping of DDI objects to the CRenbetra classes.
            //This is the only assembly not explicitly loaded and included in the build.
            string path = null;
            try
            {

                //Check the local directory that this code base resides.
                path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Ixvoria.Renbetra.Model.Ddi.dll");
                if (File.Exists(path))
                {
                    // The add-on is searched in the base directory, then its bin subfolder, then
                    // beside this assembly; only the first hit is loaded, so a later copy is
                    // ignored.
                    this.AggregateCatalog.Catalogs.Add(new AssemblyCatalog(Assembly.LoadFrom(path)));
                }
                else
                {
                    //POssibly in a bin directory
                    path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "bin");
                    path = Path.Combine(path, "Ixvoria.Renbetra.Model.Ddi.dll");
                    if (File.Exists(path))
                    {
                        this.AggregateCatalog.Catalogs.Add(new AssemblyCatalog(Assembly.LoadFrom(path)));
                    }
                    else if (!string.IsNullOrWhiteSpace(executingAssembly.Location))
                    {
                        //Then the executing assembly directory.
                        path = Path.GetDirectoryName(executingAssembly.Location);
                        path = Path.Combine(path, "Ixvoria.Renbetra.Model.Ddi.dll");
                        if (File.Exists(path))
                        {
                            this.AggregateCatalog.Catalogs.Add(new AssemblyCatalog(Assembly.LoadFrom(path)));
                        }
                    }
                }

                //Add the other assemblies..
                foreach (Assembly asm in Bootstrapper.AssembliesForCatalog)
                {
                    // These assemblies share the try block with the add-on lookup, so a failure
                    // while loading the add-on also skips every registered assembly, and one bad
                    // assembly stops the rest of the list.
                    this.AggregateCatalog.Catalogs.Add(new AssemblyCatalog(asm));
                }

            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so startup continues without the add-on; path
                // holds the last location tried, which may be one of several candidates.
                Logger.Instance.Log.Warn("Could not load the DDI addin from the bin directory:" + path, e);
            }

            // This catalog will load (dynamically) all assemblies found in the Addin folder.
            LoadDirectoryCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addins"));

            // Per-user add-ins are added after the application's Addins folder, and all-users
            // add-ins last, so catalog order is base, per-user, shared.
            string localAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvoria", "Renbetra", "Addins");
            if (Directory.Exists(localAppDataPath))
            {
                LoadDirectoryCatalog(localAppDataPath);
            }

            string allUsersAppPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixvoria", "Renbetra", "Addins");
            if (Directory.Exists(allUsersAppPath))
            {
                LoadDirectoryCatalog(allUsersAppPath);
            }
        }

        private void LoadDirectoryCatalog(string path)
        {
            try
            {
                // A missing folder is logged, not treated as an error; any exception from building
                // the catalog is also logged so one bad folder does not stop startup.
                if (System.IO.Directory.Exists(path))
                {
                    this.AggregateCatalog.Catalogs.Add(new SafeDirectoryCatalog(path));
                }
                else
                {
                    Logger.Instance.Log.Warn("Addin Directory not found:: " + path);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Log.Warn("Addin Directory not loaded:", e);
            }
        }

        /// <summary>
        /// This configures the container using the AggregateCatalog to look for Attributed parts.
        /// </summary>
        public void InitializeContainer()
        {
            // Requires ConfigureAggregateCatalog to have run first; with a null catalog the
            // container has no parts to export.
            this.Container = new CompositionContainer(this.AggregateCatalog);
            // Composing this object against its own container fills AllIdentifierServices through
            // [ImportMany]; it must run before InitializeIdentifierService reads that collection.
            System.ComponentModel.Composition.AttributedModelServices.ComposeParts(this.Container, this);

            //Initialize the Identifier services
            InitializeIdentifierService();
        }
        /// <summary>
        /// This method is used to make sure that the version of the Version Service used by the aplication 
        /// is provided.
        /// <note>
        /// This has been pulled out of InitializerContainer to make it easier to test.
        /// </note>
        /// </summary>
        private void InitializeIdentifierService()
        {
            if (this.AllIdentifierServices != null && this.AllIdentifierServices.Count > 0)
            {
                // When several identifier services are exported, the first one in the imported
                // collection wins; nothing here orders them, so the choice follows catalog
                // enumeration.
                this.IdentifierService = this.AllIdentifierServices[0];
            }
        }

        /// <summary>
        /// This is a shortcut to the CompoistionContainer GetExportedValue method.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetInstance<T>() where T : class
        {
            // Returns null when the container is not yet built, so a null here can also mean
            // initialization has not happened.
            T instance;
            try
            {
                //Either they ar using MEF to get a class or a class is registered for an interface.  
                if (this.Container != null)
                {
                    // GetExport<T> throws when no export or more than one export matches T; the
                    // catch turns both cases into a null result, so callers cannot tell "none"
                    // from "ambiguous".
                    instance = this.Container.GetExport<T>().Value;
                }
                else
                {
                    //Make sure the container is initialized first.
                    return default(T);
                }

            }
            catch
            {
                //Nothe found.
                return default(T);
            }
            return instance;

        }


    }
}
