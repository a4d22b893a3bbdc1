/*
 * Gives typed access to the assembly's embedded string resources for the SQL time-series code. A
 * single ResourceManager is created on first use and cached in a static field. Each string
 * property asks that manager for the entry with its own name, in the culture held by Culture or,
 * when that is null, in the current UI culture. The entries cover the performance counter
 * category, names and help text read by SqlTimeSeriesRepositoryPerformanceCounters. Other entries
 * are named for missing connection strings, data samples, comment links and data containers.
 */
namespace FendaVia.Em2s.TimeSeries.Sql {
    /// <summary>
    ///   Classe de ressource fortement typée, destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class SqlTimeSeriesResources {

        /// <summary>
        /// Caches the lazily built ResourceManager; it stays null until the ResourceManager
        /// property is first read.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Culture override, null by default. With null, ResourceManager.GetString uses the calling
        /// thread's CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// Every member is static, so instances serve no purpose. The attribute keeps the
        /// uncalled-code analysis rule quiet about this constructor.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal SqlTimeSeriesResources() {
        }

        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Lazy creation takes no lock. Two threads reading at the same moment may each
                // build a manager, and the one stored last is kept; both read the same embedded
                // resources.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // This base name must match the embedded resource's manifest name. Renaming
                    // the namespace or the .resx without updating it makes lookups throw
                    // MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FendaVia.Em2s.TimeSeries.Sql.SqlTimeSeriesResources", typeof(SqlTimeSeriesResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            // The field is static, so setting it changes the culture of every later lookup on
            // every thread.
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Each property calls GetString again on every read and does not cache the string. A key
        /// absent from the resources yields null rather than an exception.
        /// </summary>
        internal static string DataSamplesCommentNotFoundException {
            get {
                return ResourceManager.GetString("DataSamplesCommentNotFoundException", resourceCulture);
            }
        }

        /// <summary>
        /// Counter names and help text are read once, when
        /// SqlTimeSeriesRepositoryPerformanceCounters initializes its static descriptions. A
        /// Culture set after that point does not change the names those descriptions already
        /// captured.
        /// </summary>
        internal static string InstantQueriesAverageBasePerformanceCounterHelp {
            get {
                return ResourceManager.GetString("InstantQueriesAverageBasePerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string InstantQueriesAverageBasePerformanceCounterName {
            get {
                return ResourceManager.GetString("InstantQueriesAverageBasePerformanceCounterName", resourceCulture);
            }
        }

        internal static string InstantQueriesAverageTimePerformanceCounterHelp {
            get {
                return ResourceManager.GetString("InstantQueriesAverageTimePerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string InstantQueriesAverageTimePerformanceCounterName {
            get {
                return ResourceManager.GetString("InstantQueriesAverageTimePerformanceCounterName", resourceCulture);
            }
        }

        internal static string InstantQueriesCountPerformanceCounterHelp {
            get {
                return ResourceManager.GetString("InstantQueriesCountPerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string InstantQueriesCountPerformanceCounterName {
            get {
                return ResourceManager.GetString("InstantQueriesCountPerformanceCounterName", resourceCulture);
            }
        }

        internal static string IntervalQueriesAverageBasePerformanceCounterHelp {
            get {
                return ResourceManager.GetString("IntervalQueriesAverageBasePerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string IntervalQueriesAverageBasePerformanceCounterName {
            get {
                return ResourceManager.GetString("IntervalQueriesAverageBasePerformanceCounterName", resourceCulture);
            }
        }

        internal static string IntervalQueriesAverageTimePerformanceCounterHelp {
            get {
                return ResourceManager.GetString("IntervalQueriesAverageTimePerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string IntervalQueriesAverageTimePerformanceCounterName {
            get {
                return ResourceManager.GetString("IntervalQueriesAverageTimePerformanceCounterName", resourceCulture);
            }
        }

        internal static string IntervalQueriesCountPerformanceCounterHelp {
            get {
                return ResourceManager.GetString("IntervalQueriesCountPerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string IntervalQueriesCountPerformanceCounterName {
            get {
                return ResourceManager.GetString("IntervalQueriesCountPerformanceCounterName", resourceCulture);
            }
        }

        /// <summary>
        /// The key passed to GetString is a literal copy of the property name. Renaming either the
        /// property's key or the .resx entry without the other makes this property return null.
        /// </summary>
        internal static string NoConnectionString {
            get {
                return ResourceManager.GetString("NoConnectionString", resourceCulture);
            }
        }

        internal static string NoDataSampleToLinkForCommentException {
            get {
                return ResourceManager.GetString("NoDataSampleToLinkForCommentException", resourceCulture);
            }
        }

        internal static string NoTimeSeriesDataContainerHasBeenFound {
            get {
                return ResourceManager.GetString("NoTimeSeriesDataContainerHasBeenFound", resourceCulture);
            }
        }

        internal static string SavingQueriesAverageBasePerformanceCounterHelp {
            get {
                return ResourceManager.GetString("SavingQueriesAverageBasePerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string SavingQueriesAverageBasePerformanceCounterName {
            get {
                return ResourceManager.GetString("SavingQueriesAverageBasePerformanceCounterName", resourceCulture);
            }
        }

        internal static string SavingQueriesAverageTimePerformanceCounterHelp {
            get {
                return ResourceManager.GetString("SavingQueriesAverageTimePerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string SavingQueriesAverageTimePerformanceCounterName {
            get {
                return ResourceManager.GetString("SavingQueriesAverageTimePerformanceCounterName", resourceCulture);
            }
        }

        internal static string SavingQueriesCountPerformanceCounterHelp {
            get {
                return ResourceManager.GetString("SavingQueriesCountPerformanceCounterHelp", resourceCulture);
            }
        }

        internal static string SavingQueriesCountPerformanceCounterName {
            get {
                return ResourceManager.GetString("SavingQueriesCountPerformanceCounterName", resourceCulture);
            }
        }

        /// <summary>
        /// Every one of the nine counter descriptions passes this value. Changing it therefore
        /// moves the whole set of counters to a different category.
        /// </summary>
        internal static string TimeSeriesPerformanceCounterCategoryName {
            get {
                return ResourceManager.GetString("TimeSeriesPerformanceCounterCategoryName", resourceCulture);
            }
        }
    }
}
