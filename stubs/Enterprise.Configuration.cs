// Replaces the maker's configuration framework: subset objects as property bags, subsets kept as one XML
// file each (named after the subset's interface) in a folder, subset storages, serializers and descriptions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Common.Configuration.SubsetsInformation;
using Enterprise.Common.XmlSerialization;
using Enterprise.Configuration.Storage;
using Enterprise.Configuration.SubsetTraits;

namespace Enterprise.Configuration
{
    public interface ISubsetTypeManager
    {
        T CreateObject<T>();

        object CreateObject(Type subsetType);
    }

    public interface IConfigurationLoader
    {
        T Load<T>();

        object Load(Type subsetType);
    }

    public interface IConfigurationManager : IConfigurationLoader
    {
        void Save(object subset);

        void Modify<T>(Action<T> modify);
    }

    // Makes subset objects for subset interfaces; a property never set has its type's default,
    // an empty string, an empty array or a new nested subset.
    public sealed class SubsetTypeManager : ISubsetTypeManager
    {
        public T CreateObject<T>() => (T)CreateObject(typeof(T));

        public object CreateObject(Type subsetType)
        {
            var subset = DispatchProxy.Create(subsetType, typeof(SubsetObject));
            ((SubsetObject)subset).Initialize(subsetType, this);
            return subset;
        }

        public static Type GetSubsetType(object subset) => ((SubsetObject)subset).SubsetType;

        internal object GetDefaultValue(Type type)
        {
            if (type == typeof(string))
                return string.Empty;
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsInterface)
                return CreateObject(type);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

    public class SubsetObject : DispatchProxy
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private SubsetTypeManager _subsetTypeManager;

        public Type SubsetType { get; private set; }

        internal void Initialize(Type subsetType, SubsetTypeManager subsetTypeManager)
        {
            SubsetType = subsetType;
            _subsetTypeManager = subsetTypeManager;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var propertyName = method.Name.Substring(4);
            lock (_values)
            {
                if (method.Name.StartsWith("set_"))
                {
                    _values[propertyName] = args[0];
                    return null;
                }
                if (!_values.TryGetValue(propertyName, out var value))
                    _values[propertyName] = value = _subsetTypeManager.GetDefaultValue(method.ReturnType);
                return value;
            }
        }
    }
}

namespace Enterprise.Common.XmlSerialization
{
    public interface IXmlSerializer
    {
        bool AreEqual(object first, object second);
    }
}

namespace Enterprise.Configuration.Storage
{
    public sealed class SubsetLoadResult
    {
        public SubsetLoadResult(bool isSubsetAvailable, object subset)
        {
            IsSubsetAvailable = isSubsetAvailable;
            Subset = subset;
        }

        public bool IsSubsetAvailable { get; }

        public object Subset { get; }
    }

    public interface ISubsetStorage
    {
        SubsetLoadResult Load();
    }

    public interface ISubsetStorageFactory
    {
        ISubsetStorage CreateSubsetStorage(Type subsetType);
    }

    public abstract class ReadonlyPrototypeBasedSubsetStorage<T> : ISubsetStorage
    {
        public abstract T GetPrototype();

        public SubsetLoadResult Load() => new SubsetLoadResult(true, GetPrototype());
    }

    public interface IXmlSubsetSerializerProvider
    {
        string SerializeSubset(object subset);

        IXmlSerializer CreateSubsetSerializer(Type subsetType);
    }

    // A subset's XML: an element named after its interface, an element a property; nested subsets and arrays within.
    public sealed class XmlSubsetSerializerProvider : IXmlSubsetSerializerProvider, IXmlSerializer
    {
        private const string ItemElementName = "Item";
        private readonly ISubsetTypeManager _subsetTypeManager;

        public XmlSubsetSerializerProvider(ISubsetTypeManager subsetTypeManager)
        {
            _subsetTypeManager = subsetTypeManager;
        }

        public string SerializeSubset(object subset) => ToXml(SubsetTypeManager.GetSubsetType(subset).Name, subset).ToString();

        public IXmlSerializer CreateSubsetSerializer(Type subsetType) => this;

        public bool AreEqual(object first, object second) => SerializeSubset(first) == SerializeSubset(second);

        public object FromXml(Type type, XElement element)
        {
            if (IsSubset(type))
            {
                var subset = _subsetTypeManager.CreateObject(type);
                foreach (var property in GetProperties(type))
                {
                    var child = element.Element(property.Name);
                    if (child != null)
                        property.SetValue(subset, FromXml(property.PropertyType, child));
                }
                return subset;
            }
            if (type.IsArray)
            {
                var items = element.Elements(ItemElementName).Select(item => FromXml(type.GetElementType(), item)).ToArray();
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(element.Value);
        }

        private XElement ToXml(string name, object value)
        {
            if (value == null)
                return new XElement(name);
            var type = value is SubsetObject ? SubsetTypeManager.GetSubsetType(value) : value.GetType();
            if (IsSubset(type))
                return new XElement(name, GetProperties(type).Select(property => ToXml(property.Name, property.GetValue(value))));
            if (type.IsArray)
                return new XElement(name, ((IEnumerable)value).Cast<object>().Select(item => ToXml(ItemElementName, item)));
            return new XElement(name, TypeDescriptor.GetConverter(type).ConvertToInvariantString(value));
        }

        private static bool IsSubset(Type type) => type.IsInterface;

        private static IEnumerable<PropertyInfo> GetProperties(Type subsetType)
        {
            return subsetType.GetProperties().Concat(subsetType.GetInterfaces().SelectMany(baseType => baseType.GetProperties()));
        }
    }
}

namespace Enterprise.Configuration.Persistence
{
    // Keeps each subset in <folder>/<interface name>.xml. A subset with no file comes from its prototype
    // storage, else from the defaults folder's file, else from its type's defaults; each load makes a new object.
    public sealed class XmlFileConfigurationManager : IConfigurationManager, ISubsetStorageFactory
    {
        private readonly string _folder;
        private readonly string _defaultsFolder;
        private readonly ISubsetTypeManager _subsetTypeManager;
        private readonly XmlSubsetSerializerProvider _serializer;
        private readonly Dictionary<Type, ISubsetStorage> _prototypeStorages = new Dictionary<Type, ISubsetStorage>();

        public XmlFileConfigurationManager(string folder, string defaultsFolder, ISubsetTypeManager subsetTypeManager)
        {
            _folder = folder;
            _defaultsFolder = defaultsFolder;
            _subsetTypeManager = subsetTypeManager;
            _serializer = new XmlSubsetSerializerProvider(subsetTypeManager);
        }

        public void AddPrototypeStorage<T>(ReadonlyPrototypeBasedSubsetStorage<T> storage)
        {
            _prototypeStorages[typeof(T)] = storage;
        }

        public T Load<T>() => (T)Load(typeof(T));

        public object Load(Type subsetType)
        {
            var fileSubset = LoadFile(_folder, subsetType);
            if (fileSubset != null)
                return fileSubset;
            if (_prototypeStorages.TryGetValue(subsetType, out var storage))
                return storage.Load().Subset;
            return LoadFile(_defaultsFolder, subsetType) ?? _subsetTypeManager.CreateObject(subsetType);
        }

        public void Save(object subset)
        {
            lock (this)
            {
                Directory.CreateDirectory(_folder);
                File.WriteAllText(GetPath(_folder, SubsetTypeManager.GetSubsetType(subset)), _serializer.SerializeSubset(subset));
            }
        }

        public void Modify<T>(Action<T> modify)
        {
            lock (this)
            {
                var subset = Load<T>();
                modify(subset);
                Save(subset);
            }
        }

        public ISubsetStorage CreateSubsetStorage(Type subsetType) => new FileSubsetStorage(this, subsetType);

        private object LoadFile(string folder, Type subsetType)
        {
            lock (this)
            {
                var path = GetPath(folder, subsetType);
                return folder != null && File.Exists(path) ? _serializer.FromXml(subsetType, XElement.Load(path)) : null;
            }
        }

        private static string GetPath(string folder, Type subsetType) => Path.Combine(folder ?? string.Empty, subsetType.Name + ".xml");

        private sealed class FileSubsetStorage : ISubsetStorage
        {
            private readonly XmlFileConfigurationManager _manager;
            private readonly Type _subsetType;

            public FileSubsetStorage(XmlFileConfigurationManager manager, Type subsetType)
            {
                _manager = manager;
                _subsetType = subsetType;
            }

            public SubsetLoadResult Load()
            {
                var subset = _manager.LoadFile(_manager._folder, _subsetType);
                return new SubsetLoadResult(subset != null, subset);
            }
        }
    }
}

namespace Enterprise.Configuration.SubsetTraits
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class SubsetAttribute : Attribute
    {
        public bool IsProfilable { get; set; }

        public bool IsObsolete { get; set; }
    }

    public static class SubsetTraitsExtensions
    {
        public static bool IsProfilableSubset(this SubsetDescription description) => description.Type.GetCustomAttribute<SubsetAttribute>().IsProfilable;

        public static bool IsObsoleteSubset(this SubsetDescription description) => description.Type.GetCustomAttribute<SubsetAttribute>().IsObsolete;
    }
}

namespace Common.Configuration.SubsetsInformation
{
    public sealed class SubsetDescription
    {
        public SubsetDescription(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    public interface ISubsetDescriptionProvider : IEnumerable<SubsetDescription>
    {
    }

    // Describes every interface of the given assembly that carries [Subset].
    public sealed class SubsetDescriptionProvider : ISubsetDescriptionProvider
    {
        private readonly Assembly _subsetsAssembly;

        public SubsetDescriptionProvider(Assembly subsetsAssembly)
        {
            _subsetsAssembly = subsetsAssembly;
        }

        public IEnumerator<SubsetDescription> GetEnumerator()
        {
            return _subsetsAssembly.GetTypes()
                .Where(type => type.IsInterface && type.IsDefined(typeof(SubsetAttribute)))
                .Select(type => new SubsetDescription(type))
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
