/*
 * Keeps configuration read from JSON files in a PersistentData folder under the application base
 * directory. It reloads them when the files are written. On construction, each file named in
 * _files is deserialized and stored through the property named beside it, using reflection. The
 * methods' XML documentation file is loaded for GetSummary, and the allowed graph schemas are
 * filtered once from settings. Setters swap whole instances with Interlocked.Exchange. Getters
 * return AutoMapper results of the stored values, so _mapper must be set before any getter runs.
 */
using AutoMapper;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Graph;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Services.Interfaces;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.SerializationTypes.UserConnector;

namespace ZaldeTec.Services
{
    public partial class PersistentDataService : IPersistentDataService, IDisposable
    {
        /// <summary>
        /// Both the watched folder and the base for every file read in SetValue.
        /// </summary>
        private readonly string PERSISTENT_DATA_PATH = Path.Combine(AppContext.BaseDirectory, "PersistentData");

        protected FileSystemWatcher _watcher;
        /// <summary>
        /// Key is a file name inside the persistent data folder. Value is the name of the public
        /// property SetValue assigns via reflection. A new entry needs a property of that exact
        /// name whose type the JSON deserializes into.
        /// </summary>
        protected readonly Dictionary<string, string> _files = new()
        {
            { "adminPages.json", nameof(AdminPages) },
            { "graphTypeDataConfigs.json", nameof(GraphTypeSchemaOptions) },
            { "ldapEnrtyAttributes.json", nameof(LdapEntryAttributes) },
            { "openidEntryAttributes.json", nameof(OpenIdEntryAttributes) },
        };
        protected IMapper _mapper;

        /// <summary>
        /// Computed only in the constructor, so later reloads of graphTypeDataConfigs.json do not
        /// change it.
        /// </summary>
        private IEnumerable<GraphTypeSchema> _allowedGraphTypeSchemas;
        /// <summary>
        /// Stays null when the documentation file is absent, and GetSummary then returns an empty
        /// string.
        /// </summary>
        private XmlDocument _membersInfo;
        private AdminPages _adminPages;
        /// <summary>
        /// Rebuilt every time AdminPages is assigned.
        /// </summary>
        private Dictionary<AdminPageType, IEnumerable<AllowOperationType>> _adminPageModifiers;
        private GraphTypeSchemaOptions _graphTypeSchemaOptions;
        private EntryAttributes _ldapEntryAttributes;
        private EntryAttributes _openIdEntryAttributes;

        public PersistentDataService(
            IMapper mapper,
            IOptions<AppSettings> appSettings
        )
        {
            InitializeFiles(mapper, appSettings);
        }

        protected virtual void InitializeFiles(IMapper mapper, IOptions<AppSettings> appSettings)
        {
            // FileSystemWatcher throws if the PersistentData folder does not exist.
            _watcher = new FileSystemWatcher(PERSISTENT_DATA_PATH);

            foreach (var item in _files)
            {
                // Each file is read synchronously. A missing file makes StreamReader throw, which
                // fails construction.
                SetValue(item.Key);

                //  Watch for changes in LastWrite times.
                _watcher.NotifyFilter = NotifyFilters.LastWrite;

                // Add event handlers.
                _watcher.Changed += OnChanged;
            }
            // Begin watching.
            _watcher.EnableRaisingEvents = true;

            // Must run before SetAllowedGraphTypeSchemas, which reads the GraphTypeSchemaOptions
            // getter through _mapper.
            _mapper = mapper;

            SetMembersInfo();
            SetAllowedGraphTypeSchemas(appSettings.Value);
        }

        /// <summary>
        /// Loads members information from the assembly's XML documentation file
        /// </summary>
        protected void SetMembersInfo()
        {
            // For an assembly named X, this looks for X.xml in the base directory.
            var xmlFileName = Assembly.GetExecutingAssembly().GetName().Name + ".xml";
            var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFileName);

            if (File.Exists(xmlPath))
            {
                _membersInfo = new XmlDocument();
                _membersInfo.Load(xmlPath);
            }

        }


        /// <summary>
        /// Filters out JS and map graph types if JS visualization is disabled.
        /// </summary>
        /// <param name="appSettings"></param>
        protected void SetAllowedGraphTypeSchemas(AppSettings appSettings)
        {
            _allowedGraphTypeSchemas = GraphTypeSchemaOptions.Graphs;
            if (appSettings.IsJsVisualizationDisabled)
            {
                // ToList materializes the filtered sequence once, instead of re-running the filter
                // on every enumeration.
                _allowedGraphTypeSchemas = GraphTypeSchemaOptions.Graphs.Where(x => x.Type.Graph != GraphType.js && x.Type.Graph != GraphType.map).ToList();
            }
        }

        /// <inheritdoc />
        public AdminPages AdminPages
        {
            get => _mapper.Map<AdminPages>(_adminPages);
            private set
            {
                // Pages are ordered by Group, then SortOrder, and the new instance replaces the
                // old reference in one step.
                Interlocked.Exchange<AdminPages>(ref _adminPages, new AdminPages()
                {
                    Pages = value.Pages.OrderBy(x => x.Group).ThenBy(x => x.SortOrder)
                });

                // ToDictionary throws on duplicate page keys. Add then throws if the file already
                // lists View_Documentation, which is otherwise granted Read only.
                var modifiers = _adminPages.Pages.ToDictionary(k => k.Key, v => v.Modifiers.Select(x => x.Modifier));
                modifiers.Add(AdminPageType.View_Documentation, new AllowOperationType[] { AllowOperationType.Read });
                Interlocked.Exchange(ref _adminPageModifiers, modifiers);
            }
        }

        /// <inheritdoc />
        public Dictionary<AdminPageType, IEnumerable<AllowOperationType>> AdminPageModifiers
        {
            get => _mapper.Map<Dictionary<AdminPageType, IEnumerable<AllowOperationType>>>(_adminPageModifiers);
            private set => Interlocked.Exchange(ref _adminPageModifiers, value);
        }

        /// <inheritdoc />
        public GraphTypeSchemaOptions GraphTypeSchemaOptions
        {
            get => _mapper.Map<GraphTypeSchemaOptions>(_graphTypeSchemaOptions);
            private set => Interlocked.Exchange(ref _graphTypeSchemaOptions, value);
        }

        /// <inheritdoc />
        public EntryAttributes LdapEntryAttributes
        {
            get => _mapper.Map<EntryAttributes>(_ldapEntryAttributes);
            private set => Interlocked.Exchange(ref _ldapEntryAttributes, value);
        }

        /// <inheritdoc />
        public EntryAttributes OpenIdEntryAttributes
        {
            get => _mapper.Map<EntryAttributes>(_openIdEntryAttributes);
            private set => Interlocked.Exchange(ref _openIdEntryAttributes, value);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            // Only content changes trigger a reload; created, deleted and renamed events are
            // ignored.
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }
            // e.Name is relative to the watched folder. A known file reloads alone, and any other
            // changed file reloads all four.
            if (_files.ContainsKey(e.Name))
            {
                SetValue(e.Name);
            }
            else
            {
                foreach (var item in _files.Keys)
                {
                    SetValue(item);
                }
            }
        }

        protected void SetValue(string fileName)
        {
            using (StreamReader reader = new StreamReader(Path.Combine(PERSISTENT_DATA_PATH, fileName)))
            {
                // Throws KeyNotFoundException for a name not in _files.
                PropertyInfo prop = typeof(PersistentDataService).GetProperty(_files[fileName]);
                string json = reader.ReadToEnd();

                var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                var obj = JsonSerializer.Deserialize(json, prop.PropertyType, jsonOptions);
                // Invokes the property's private setter, so the same Interlocked swap and, for
                // AdminPages, the modifier rebuild both apply.
                prop.SetValue(this, obj);
            }

        }

        /// <inheritdoc />
        public string GetSummary(string fullName)
        {
            if (_membersInfo is not null)
            {
                // Matches method entries whose name starts with "M:" plus fullName. A longer name
                // or an overload sharing the prefix also matches, and SelectSingleNode takes the
                // first in document order.
                var node = _membersInfo.SelectSingleNode($"//member[starts-with(@name, 'M:{fullName}')]/summary");
                if (node is null)
                {
                    return string.Empty;
                }
                // Runs of spaces and newlines collapse to single spaces. InnerXml keeps any inner
                // tags such as see elements.
                return EmptySpaceRegex().Replace(node.InnerXml, " ").Trim();
            }
            return string.Empty;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _watcher?.Dispose();
        }

        [GeneratedRegex(@"\s+")]
        private static partial Regex EmptySpaceRegex();

        /// <inheritdoc />
        public IEnumerable<GraphTypeSchema> GetAllowedGraphTypeSchemas(bool isSpecialGraphsEnabledByLicense)
        {
            // The stored schema items are changed in place, so the result persists across calls.
            // For example, a call with false sets unlicensed special graphs to hide, and a later
            // call with true resets every special graph to undefined.
            if (isSpecialGraphsEnabledByLicense)
            {
                foreach (var item in _allowedGraphTypeSchemas)
                {
                    if (item.Type is ISpecialGraph)
                    {
                        item.LicenseAction = ZaldeTec.SerializationTypes.Enums.LicenseAction.undefined;
                    }
                }
            }
            else
            {
                foreach (var item in _allowedGraphTypeSchemas)
                {
                    // Only special graphs still undefined are hidden, so an explicit action read
                    // from the file is kept.
                    if (item is not null && item.Type is ISpecialGraph && item.LicenseAction == ZaldeTec.SerializationTypes.Enums.LicenseAction.undefined)
                    {
                        item.LicenseAction = ZaldeTec.SerializationTypes.Enums.LicenseAction.hide;
                    }
                }
            }

            // Sorted by SortOrder, with Id breaking ties.
            return _allowedGraphTypeSchemas.OrderBy(o => o.SortOrder).ThenBy(o => o.Id);
        }
    }
}
