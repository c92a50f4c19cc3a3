/*
 * Converts a hardware topology to and from a tree of serialize nodes, using a file or a stream.
 * Writing walks the topology's elements and takes each one's memento. It adds one flat child per
 * element under the root, named after the element's module type, holding base data, a Properties
 * subtree and type-specific data such as channel maps, routing, wiring and I/O components. Reading
 * parses the tree and sends old formats to a separately loaded migrating deserializer. Otherwise
 * it dispatches each root child by node name to a builder call that assembles the topology.
 * Readers find children by position, so each reader must take child nodes in the order its writer
 * creates them, and the fields deviceName and topology carry state from one call to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using torneTec.HostCoreServer.CoreXMLSerializerClass;
using torneTec.HostCoreServer.HWSystem.DataStorage;
using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.HWSystem.Frame.Builder;
using torneTec.HostCoreServer.HWSystem.Helpers;
using torneTec.HostCoreServer.HWSystem.Log;
using torneTec.HostCoreServer.Serialization;

namespace torneTec.HostCoreServer.HWSystem.Serialization
{
    /// <summary>
    /// Implements the standard serializer which can handle xml and the core xml format.
    /// </summary>
    [Serializer("RapidPro")]
    [Serializer("SmartHil")]
    [Serializer("")]
    [Serializer()]
    public class TopologySerializer : ISerializer, IDeserializer
    {
        private const string AnalogChannelMap = "AnalogChannelMap";
        private const string AnalogRouting = "AnalogRouting";
        private const string ConstRouting = "Routing";
        private const string DeviceName = "DeviceName";
        private const string DeviceType = "DeviceType";
        private const string DiagInfoMask = "DiagInfoMask";
        private const string DigInMask = "DigInMask";
        private const string DigOutMask = "DigOutMask";
        private const string DigitalChannelMap = "DigitalChannelMap";
        private const string DigitalRouting = "DigitalRouting";
        private const string GenericFlags = "GenericFlags";
        private const string InternalWiring = "InternalWiring";
        private const string IoChnlMap = "IoChnlMap";
        private const string Name = "Name";
        internal const string Position = "Position";
        private const string PortPrefix = "Port_";
        private const string Properties = "Properties";
        private const string Slot = "Slot";
        private const string SlotChanNo = "SlotChanNo";
        private const string TopologyName = "HWTopology";
        private const string TypeId = "TypeId";
        private const string Wiring = "Wiring";

        private readonly ILogger logger = LoggerFactory.GetLogger(typeof(TopologySerializer));
        private readonly Regex topologyRootPattern = new Regex("<HWTopology.*>", RegexOptions.Singleline);
        private readonly Regex documentRootPattern = new Regex("<Document.*>", RegexOptions.Singleline);
        private readonly object syncRoot = new object();
        private IModulePositionCompare compare;
        /// <summary>
        /// Holds the DeviceName of the System node read most recently. DeserializeHardwareObject
        /// falls back to it when an element has no TypeId attribute or DeviceName element, so the
        /// System node must come before the elements that rely on it.
        /// </summary>
        private string deviceName = "";
        /// <summary>
        /// Set by DeserializeTopology(node) when a System child is read, by the migrater, or by
        /// SerializeTopology. The stream overload of Deserialize returns whatever it holds
        /// afterwards.
        /// </summary>
        private ITopology topology;
        private List<ModulePosition> allModulePositions;
        /// <summary>
        /// Backing field of Builder. DeserializeTopology(node) and DeserializeHWModule use it
        /// directly and rely on the Builder getter having run earlier in the same read.
        /// </summary>
        private ITopologyBuilder builder;

        public TopologySerializer()
        {
            compare = ModulePositionCompareFactory.GetComparer();
        }

        /// <summary>
        /// The builder is created by AssemblyLoader from the interface name on first read and
        /// reused for every later call on this instance.
        /// </summary>
        public ITopologyBuilder Builder
        {
            get
            {
                if (builder == null)
                {
                    builder = AssemblyLoader.CreateObject<ITopologyBuilder>("torneTec.HostCoreServer.HWSystem.Frame.Builder.ITopologyBuilder");
                }
                return builder;
            }
        }

        /// <summary>
        /// De serializes the topology configuration for specified file
        /// </summary>
        /// <param name="filename">The file that holds the topology configuration</param>
        /// <returns>The created topology instance.</returns>
        public virtual ITopology Deserialize(string filename)
        {
            // A null or empty name is rejected before any file access.
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename must not be empty");
            }

            // The result can be null when an old-format file finds no migrater and no topology was
            // built, which is why the null-conditional call guards structure setup.
            var result = DeserializeTopology(filename);
            result?.InitializeStructure();
            return result;
        }

        public ITopology Deserialize(Stream stream)
        {
            // The StreamReader disposes the passed stream when this block ends, so the caller
            // cannot use it afterwards.
            using (TextReader tr = new StreamReader(stream))
            {
                var xs = new XmlSerializer();
                var node = xs.Read(tr);

                // Roots named HardwareSystemSpecification, or HWTopology at version 1, go to the
                // migrater. Files written by this class carry version 2 and take the else branch.
                if (IsMigrateRequired(node))
                {
                    // The migrater is looked up by its SerializerAttribute and is null when none
                    // is loaded.
                    var deserializer = CreateMigrateDeserializer();
                    if (deserializer != null)
                    { 
                        // The reader above has read the stream to its end; the migrater reads it again.
                        stream.Seek(0, SeekOrigin.Begin);
                        topology = deserializer.Deserialize(stream);
                    }
                    else
                    {
                        Logger.Warn("No migrater found");
                    }
                }
                else
                {
                    // Each root child is built in document order. The System child sets the
                    // topology field and the device name that later children fall back to.
                    DeserializeElements(node);
                }
            }
            // After reading, a default connector may be added for SmartHil devices, and then the
            // structure is initialized.
            if (topology != null)
            {
                HilConnectorHack();
                topology.InitializeStructure();
            }

            return topology;
        }

        /// <summary>
        /// Builds a single element from one node, using the same name dispatch as a full read.
        /// </summary>
        public IHardwareObject DeserializeHWObect(ICoreSerializeNode serializeNode)
        {
            return DeserializeElement(serializeNode);
        }

        /// <summary>
        /// nodeCount is the index of the first child after the Properties node. The three channel
        /// maps are read from children nodeCount, nodeCount+1 and nodeCount+2, the order in which
        /// SerializeInventoryData creates IoChnlMap, AnalogChannelMap and DigitalChannelMap. The
        /// masks and slot channel numbers are found by element name, so their order does not
        /// matter.
        /// </summary>
        public static HWModuleInitParameter DeserializeInventoryData(ICoreSerializeNode pVal, int nodeCount)
        {
            DeserializeArray(pVal.Elements.Item(SlotChanNo), out int[] chanCount);
            pVal.Nodes.Item(nodeCount);
            DeserializeArray(pVal.Elements.Item(DigInMask), out int[] digInMask);
            pVal.Nodes.Item(nodeCount);
            DeserializeArray(pVal.Elements.Item(DigOutMask), out int[] digOutMask);

            ReadMultiDimArray<uint>(pVal.Nodes.Item(nodeCount), out uint[][] iopChnlMap);
            nodeCount++;
            ReadMultiDimArray<uint>(pVal.Nodes.Item(nodeCount), out uint[][] anaChnlMap);
            nodeCount++;
            ReadMultiDimArray<uint>(pVal.Nodes.Item(nodeCount), out uint[][] digChnlMap);
            nodeCount++;
            // Unlike GetModuleInventory, this path supplies no default of 0. The stored values are
            // converted as integers with the invariant culture.
            var genericFlags = Convert.ToInt32(pVal.Elements.Item(GenericFlags).Value, CultureInfo.InvariantCulture);
            var diagInfoMask = Convert.ToInt32(pVal.Elements.Item(DiagInfoMask).Value, CultureInfo.InvariantCulture);
            return new HWModuleInitParameter(anaChnlMap, digChnlMap, iopChnlMap,
                                                           digInMask, digOutMask, chanCount, genericFlags, diagInfoMask);
        }

        /// <summary>
        /// A linear search that returns the index of the first child with the given name, or -1
        /// when no child matches.
        /// </summary>
        public static int GetIndex(ICoreSerializeNode node, string name)
        {
            for (var i = 0; i < node.Nodes.Count; i++)
            {
                if (node.Nodes.Item(i).Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the memento inventory data of the module.
        /// </summary>
        /// <param name="properties">The IHWMemento created by calling GetMemento() on the module.</param>
        public static HWModuleInitParameter GetModuleInventory(IHWMemento properties)
        {
            if (properties == null)
            {
                return null;
            }
            var anaChnlMap = (uint[][])properties.GetInventory("AnaChnlMap");
            var digChnlMap = (uint[][])properties.GetInventory("DigChnlMap");
            var iopChnlMap = (uint[][])properties.GetInventory("IopChnlMap");
            var chanCount = (int[])properties.GetInventory("ChnlCnt");
            var digInMask = (int[])properties.GetInventory(DigInMask);
            var digOutMask = (int[])properties.GetInventory(DigOutMask);
            // DiagInfoMask and GenericFlags default to 0 when absent, while the array entries
            // above stay null when absent.
            var diagInfoMask = 0;
            if (properties.GetInventory(DiagInfoMask) != null)
            {
                diagInfoMask = (int)properties.GetInventory(DiagInfoMask);
            }
            var genericFlags = 0;
            if (properties.GetInventory(GenericFlags) != null)
            {
                genericFlags = (int)properties.GetInventory(GenericFlags);
            }
            return new HWModuleInitParameter(anaChnlMap, digChnlMap, iopChnlMap,
                                                           digInMask, digOutMask, chanCount, genericFlags, diagInfoMask);
        }

        /// <summary>
        /// Serializes the specifed topology to the specified file.
        /// </summary>
        /// <param name="topology">The topology which to serialize</param>
        /// <param name="filename">The name of the file in which to save the Topology.</param>
        public virtual void Serialize(ITopology topology, string filename)
        {
            // The core serializer is opened for writing and the root gets version 2, so later
            // reads skip migration. Close ends the write.
            var serializer = CreateCoreSerializer();

            serializer.Open(CoreSerializeModes.Write, filename);
            SetVersion(serializer.RootNode);
            SerializeTopology(topology, serializer.RootNode);
            serializer.Close();
        }

        public void Serialize(ITopology topology, Stream stream)
        {
            // The whole tree is built in memory and written in one call. The StreamWriter disposes
            // the stream when the block ends.
            using (var tw = new StreamWriter(stream))
            {
                // The root is named HWTopology, the name IsMigrateRequired checks together with
                // the version.
                var node = CreateRootNode();
                SetVersion(node);
                SerializeTopology(topology, node);
                new XmlSerializer().Write(tw, node);
            }
        }

        /// <summary>
        /// Writes one memento as a child of serializeNode, with the same layout as a full save.
        /// </summary>
        public void SerializeHWObject(IHWMemento hardwareObject, ICoreSerializeNode serializeNode)
        {
            RecurseSerialization(hardwareObject, serializeNode);
        }

        /// <summary>
        /// Must run after SerializeHardwareObject so the Properties node stays child 0. The order
        /// of the three Nodes.Create calls fixes the child positions that DeserializeInventoryData
        /// reads back, while the elements are found by name.
        /// </summary>
        public static void SerializeInventoryData(ICoreSerializeNode n, HWModuleInitParameter inventoryData)
        {
            SerializeArray(n.Elements.Create(SlotChanNo), inventoryData.SlotChanNo);
            SerializeArray(n.Elements.Create(DigInMask), inventoryData.DigInMask);
            SerializeArray(n.Elements.Create(DigOutMask), inventoryData.DigOutMask);
            SerializeMultiDimArray(n.Nodes.Create(IoChnlMap), inventoryData.IopChnlMap);
            SerializeMultiDimArray(n.Nodes.Create(AnalogChannelMap), inventoryData.AnaChnlMap);
            SerializeMultiDimArray(n.Nodes.Create(DigitalChannelMap), inventoryData.DigChnlMap);
            n.Elements.Create(GenericFlags).Value = inventoryData.GenericFlags;
            n.Elements.Create(DiagInfoMask).Value = inventoryData.DiagInfoMask;
        }

        /// <summary>
        /// The XML node name selects the builder call. Unknown names return null and are skipped by
        /// DeserializeElements. The names must stay in step with the module types written by
        /// RecurseSerialization.
        /// </summary>
        protected virtual IHardwareObject DeserializeElement(ICoreSerializeNode rootNode)
        {
            switch (rootNode.Name)
            {
                case "SC":
                case "PS":
                case "TRX":
                    return DeserializeHWModule(rootNode);
                case "COM":
                case "SUP":
                case "CN":
                case "Unit":
                case "AngleUnit":
                    return DeserializeHardwareObject(rootNode);
                case "System":
                    return DeserializeTopology(rootNode);
                case "Rack":
                    return DeserializeRack(rootNode);
                case "Board":
                    return DeserializeBoard(rootNode);
                case "CON":
                    return DeserializeConnector(rootNode);
                case "MC":
                    return DeserializeCNNode(rootNode);
                case "IONode":
                    return DeserializeIONode(rootNode);
                default:
                    return null;
            }
        }

        protected IHardwareObject DeserializeTopology(ICoreSerializeNode n)
        {
            // deviceName is set before the System node's own base data is read, so its fallback
            // type already uses the new name.
            deviceName = (string)n.Elements.Item(DeviceName).Value;
            DeserializeHardwareObject(n, out HardwareObjectInfo info);
            topology = Builder.CreateTopology(info.Name, info.ModulePosition, info.Properties);
            // The builder field is non-null here because the Builder getter on the previous line
            // created it.
            builder.SetSystemType(deviceName);
            return topology;
        }

        /// <summary>
        /// The serializer is loaded by assembly name through AssemblyLoader, with null as the
        /// second argument.
        /// </summary>
        internal static ICoreSerializer CreateCoreSerializer()
        {
            return AssemblyLoader.CreateObjectEx<ICoreSerializer>("torneTec.HostCoreServer.CoreXMLSerializerClass", null);
        }

        private ILogger Logger
        {
            get
            {
                return logger;
            }
        }

        private static void CheckIfCorrectVersion(ICoreSerializeNode pVal)
        {
            _ = pVal.Version;
        }

        private static void CheckIfNewMountingParameter(IHWModule obj)
        {
            _ = obj.Properties;
        }

        private static void CheckIfPluginWasInstalledDuringSerialisation(IHWModule obj)
        {
            var node = obj.Properties as Node;
            IConsistentNode consistentNode;
            if (node != null && node.ConsistentNode.TryGetNode("Mounting Parameters", out consistentNode))
            {
                _ = consistentNode.Count;
            }
        }

        /// <summary>
        /// path is read as plain XML through ReadXmlFile; serializerType is not used.
        /// </summary>
        private ICoreSerializeNode ChooseAndDeserialize(string path, int serializerType)
        {
            return ReadXmlFile(path);
        }

        /// <summary>
        /// Uses the builder's DataModel node creator. During element reading this is the first
        /// Builder access, which makes the builder field usable later in DeserializeHWModule.
        /// </summary>
        private INode CreateConsistentNode(string name)
        {
            return Builder.GetNodeCreator("DataModel").CreateNode(name);
        }

        private IDeserializer CreateMigrateDeserializer()
        {
            Logger.Debug("Migrating Hardwaretopology");
            return AssemblyLoader.CreateObjectHavingAttribute<IDeserializer>(new SerializerAttribute(){ System = "RapidPro", Serializer = "Migrate" });
        }

        private ICoreSerializeNode CreateRootNode()
        {
            return new CoreSerializeNodeClass(TopologyName);
        }

        /// <summary>
        /// Parses a space-separated list. For example, the value "3 0 7" becomes {3, 0, 7}. A null
        /// value leaves map null, and an empty string gives an empty array.
        /// </summary>
        private static void DeserializeArray<T>(ICoreSerializeElement element, out T[] map)
        {
            map = null;
            if (element.Value != null)
            {
                var strMap = element.Value.ToString();

                if (strMap.Length == 0)
                {
                    map = new T[] { };
                    return;
                }

                // Trimming before the split on single spaces matches the output of SerializeArray,
                // which joins values with one space and trims the result.
                var chans = strMap.Trim().Split(' ');
                map = new T[chans.Length];
                for (var i = 0; i < chans.Length; i++)
                {
                    // Each piece is converted to T with the invariant culture. Text that cannot be
                    // converted makes Convert.ChangeType throw.
                    map[i] = (T)Convert.ChangeType(chans[i], typeof(T), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// The children are read as Properties at 0, AnalogRouting at 1 and DigitalRouting at 2,
        /// the order in which SerializeBoard creates them. The dictionary keys are the inventory
        /// keys that SerializeRouting reads back.
        /// </summary>
        private IHardwareObject DeserializeBoard(ICoreSerializeNode pVal)
        {
            var nodeCount = DeserializeHardwareObject(pVal, out HardwareObjectInfo info);

            ReadMultiDimArray<uint>(pVal.Nodes.Item(nodeCount), out uint[][] analogRouting);
            nodeCount++;

            ReadMultiDimArray<uint>(pVal.Nodes.Item(nodeCount), out uint[][] digitalRouting);
            nodeCount++;

            var values = new Dictionary<string, object>();

            values.Add(DigitalRouting, digitalRouting);
            values.Add(AnalogRouting, analogRouting);
            return Builder.CreateBoard(info.Name, info.ModulePosition, info.Properties, values);
        }

        private IHardwareObject DeserializeCNNode(ICoreSerializeNode pVal)
        {
            DeserializeHardwareObject(pVal, out HardwareObjectInfo info);
            return Builder.CreateIONode(info.Name, info.ModulePosition, info.Properties);
        }

        private IHardwareObject DeserializeConnector(ICoreSerializeNode pVal)
        {
            DeserializeHardwareObject(pVal, out HardwareObjectInfo info);
            return Builder.CreateConnector(info.Name, info.ModulePosition, info.Properties);
        }

        /// <summary>
        /// Reads child 0, the Properties node written by SerializeDMData. Its Name attribute names
        /// the new data-model node, which is filled through ICoreSerialize.Read when the node
        /// exposes it and is otherwise returned without data.
        /// </summary>
        private INode DeserializeDMData(ICoreSerializeNode pVal)
        {
            var propertiesNode = pVal.Nodes.Item(0);
            var node = CreateConsistentNode(propertiesNode.Attributes.Item(Name).Value);
            var serializeElement = GetSerializableElement(node);
            serializeElement?.Read(propertiesNode);
            return node;
        }

        private IHardwareObject DeserializeHWModule(ICoreSerializeNode pVal)
        {
            var nodeCount = DeserializeHardwareObject(pVal, out HardwareObjectInfo info);
            var moduleParam = DeserializeInventoryData(pVal, nodeCount);
            // These keys mirror those read by GetModuleInventory. Note that "ChnlCnt" holds
            // SlotChanNo.
            var inventory =
                    new Dictionary<string, object>(8)
                    {
                        {"AnaChnlMap", moduleParam.AnaChnlMap},
                        {"DigChnlMap", moduleParam.DigChnlMap},
                        {"IopChnlMap", moduleParam.IopChnlMap},
                        {DigInMask, moduleParam.DigInMask},
                        {"ChnlCnt", moduleParam.SlotChanNo},
                        {GenericFlags, moduleParam.GenericFlags},
                        {DiagInfoMask, moduleParam.DiagInfoMask},
                        {DigOutMask, moduleParam.DigOutMask}
                    };
            // info is a local struct, so this call changes the copy that is passed to the builder
            // on the next line.
            info.SetInventoryData(inventory);
            // The builder field is already set because DeserializeHardwareObject reached Builder
            // through CreateConsistentNode.
            var module = (IHWModule)builder.CreateHardwareObject(info);
            CheckIfNewMountingParameter(module);
            CheckIfPluginWasInstalledDuringSerialisation(module);
            return module;
        }

        /// <summary>
        /// Returns 1, the index of the first child after Properties, which callers use to find
        /// their type-specific child nodes.
        /// </summary>
        private int DeserializeHardwareObject(ICoreSerializeNode pVal, out HardwareObjectInfo info)
        {
            CheckIfCorrectVersion(pVal);

            var positionElem = pVal.Elements.Item(Position);
            var positionStr = (string)positionElem.Value;
            string type;
            // IsAvailable returns a nonzero value when the attribute exists.
            if (positionElem.Attributes.IsAvailable(TypeId) != 0)
            {
                type = positionElem.Attributes.Item(TypeId).Value;
            }
            else
            {
                type = deviceName;
            }
            string objectDeviceName;
            if (pVal.Elements.IsAvailable(DeviceName) != 0)
            {
                objectDeviceName = (string)pVal.Elements.Item(DeviceName).Value;
            }
            else
            {
                objectDeviceName = deviceName;
            }
            // The type and id string pair with ModulePosition.Type and GetId(), which
            // SerializeBaseInformation writes.
            var position = ModulePositionFactory.Get(type, positionStr);
            info = new HardwareObjectInfo(position, DeserializeDMData(pVal), (string)pVal.Elements.Item(Name).Value, objectDeviceName);
            return 1;
        }

        private IHardwareObject DeserializeHardwareObject(ICoreSerializeNode pVal)
        {
            DeserializeHardwareObject(pVal, out HardwareObjectInfo info);
            return Builder.CreateHardwareObject(info.Name, info.ModulePosition, info.Properties);
        }

        /// <summary>
        /// The Channels child is found by name, and each channel is created from its ChannelNo
        /// attribute. Signals whose node name starts with "Port" are parsed from that name. All
        /// others use their SignalId attribute, which is the form SerializeIOChannels writes.
        /// </summary>
        private static void DeserializeIOChannels(ICoreSerializeNode componentNode, IIOComponent component)
        {
            var channelsNode = componentNode.Nodes.Item(GetIndex(componentNode, "Channels"));
            for (var i = 0; i < channelsNode.Nodes.Count; i++)
            {
                var channelNode = channelsNode.Nodes.Item(i);
                var chNo = Convert.ToUInt32(channelNode.Attributes.Item("ChannelNo").Value);
                var channel = component.GetChannelCreator().AddChannel(chNo);
                // Runs right after the channel is created, before any of its signals are added.
                MigrateHilParameters(chNo, channel);

                var signalsNode = channelNode.Nodes.Item(GetIndex(channelNode, "Signals"));
                for (var j = 0; j < signalsNode.Nodes.Count; j++)
                {
                    var signalNode = signalsNode.Nodes.Item(j);
                    SignalPosition position;
                    string name;

                    if (signalNode.Name.StartsWith("Port"))
                    {
                        position = MakeDeserializedSignalPosition(signalNode.Name);
                    }
                    else
                    {
                        var id = signalNode.Attributes.Item("SignalId").Value.ToString();
                        position = new SignalPosition(id);
                    }

                    // A signal without a Name element gets an empty name.
                    name = "";
                    if (signalNode.Elements.IsAvailable(Name) != 0)
                    {
                        name = (string)signalNode.Elements.Item(Name).Value;
                    }
                    channel.GetSignalCreator().AddSignal(name, position);
                }
            }
        }

        /// <summary>
        /// If the property "IOCNET/IOCNET_ADDRESS" exists, its value is copied to "IOCNET_ADDRESS"
        /// and the source entry stays. CHANNEL_NUMBER is set in every case, for example channel 4
        /// gives CHANNEL_NUMBER 4.
        /// </summary>
        private static void MigrateHilParameters(uint channelNo, IIOChannel channel)
        {
            IValue value;
            if (channel.Properties.TryGetValue("IOCNET/IOCNET_ADDRESS", out value))
            {
                channel.Properties.AddOrUpdateValue("IOCNET_ADDRESS", value.Value);
            }
            channel.Properties.AddOrUpdateValue("CHANNEL_NUMBER", channelNo);
        }

        /// <summary>
        /// Adds one component per child node, in document order, and fills it from that node.
        /// </summary>
        private static void DeserializeIOComponent(IIONode obj, ICoreSerializeNode componentNodes)
        {
            for (var i = 0; i < componentNodes.Nodes.Count; i++)
            {
                var componentNode = componentNodes.Nodes.Item(i);
                var component = obj.GetComponentCreator().AddComponent();
                DeserializeIOChannels(componentNode, component);
            }
        }

        private IHardwareObject DeserializeIONode(ICoreSerializeNode pVal)
        {
            var nodeCount = DeserializeHardwareObject(pVal, out HardwareObjectInfo info);
            var values = new Dictionary<string, object>();
            // Stays true only when no Wiring element exists. In that case the DefaultWiring task
            // runs once the components and channels have been built.
            var hilModuleConfigured = true;
            if (pVal.Elements.IsAvailable(Wiring) != 0)
            {
                hilModuleConfigured = false;
                var wiring = (string)pVal.Elements.Item(Wiring).Value;
                values.Add(Wiring, wiring);
            }
            if (pVal.Elements.IsAvailable(InternalWiring) != 0)
            {
                var wiring = (string)pVal.Elements.Item(InternalWiring).Value;
                values.Add(InternalWiring, wiring);
            }
            var ionode = Builder.CreateIONode(info.Name, info.ModulePosition, info.Properties, values);

            // Child 1 is the Components node, which SerializeIONode creates right after
            // Properties.
            var componentNodes = pVal.Nodes.Item(nodeCount);
            DeserializeIOComponent(ionode, componentNodes);
            if (hilModuleConfigured)
            {
                ((IRunTask)ionode).Run("Migrate.DefaultWiring");
            }
            return ionode;
        }

        private IHardwareObject DeserializeRack(ICoreSerializeNode pVal)
        {
            DeserializeHardwareObject(pVal, out HardwareObjectInfo info);
            return Builder.CreateRack(info.Name, info.ModulePosition, info.Properties);
        }

        /// <summary>
        /// The file is parsed as XML first. When migration is needed, the migrater receives the
        /// path and reads the file itself.
        /// </summary>
        private ITopology DeserializeTopology(string path)
        {
            var pVal = ChooseAndDeserialize(path, 2);
            if (IsMigrateRequired(pVal))
            {
                var deserializer = CreateMigrateDeserializer();
                if (deserializer != null)
                {
                    topology = deserializer.Deserialize(path);
                }
                else
                {
                    Logger.Warn("No migrater found");
                }
            }
            else
            {
                DeserializeElements(pVal);
            }

            return topology;
        }

        private void DeserializeElements(ICoreSerializeNode rootNode)
        {
            // Results are discarded. Document order matters because the System child sets
            // deviceName for the children after it.
            for (var i = 0; i < rootNode.Nodes.Count; i++)
            {
                DeserializeElement(rootNode.Nodes.Item(i));
            }
        }

        /// <summary>
        /// Rebuilds the list from the current topology field on each call, so SerializeTopology
        /// assigns that field first.
        /// </summary>
        private void GetAllModulePositions()
        {
            allModulePositions = new List<ModulePosition>();
            foreach (var item in topology.GetElements(null))
            {
                allModulePositions.Add(item.ModulePosition);
            }
        }

        private static T GetDataValue<T>(string name, INode node)
        {
            IValue value;
            if (node.TryGetValue(name, out value))
            {
                return (T)value.Value;
            }
            return default(T);
        }

        /// <summary>
        /// Returns null when the node is not an IDataModelNode or its consistent node does not
        /// implement ICoreSerialize. Callers then skip reading or writing the data.
        /// </summary>
        private static ICoreSerialize GetSerializableElement(INode node)
        {
            return (node as IDataModelNode)?.ConsistentNode as ICoreSerialize;
        }

        private void HilConnectorHack()
        {
            // The device name is compared with "SmartHil" using exact, case-sensitive string
            // equality. The connector is added only when the topology holds no CON element, and it
            // gets null properties.
            if (topology.DeviceName == "SmartHil")
            {
                if (HasNoConnector(topology))
                {
                    Builder.CreateConnector("Connector", new ModulePosition(1, 1, 1, 1, 1, 0, "CON"), null);
                }
            }
        }

        private ICoreSerializeNode ReadCoreXmlFile(string path)
        {
            var serializer = CreateCoreSerializer();
            serializer.Open(CoreSerializeModes.Read, path);
            serializer.Close();
            return serializer.RootNode;
        }

        private ICoreSerializeNode ReadXmlFile(string path)
        {
            // The reader is closed on return, after the whole tree has been read into memory.
            using (TextReader tr = new StreamReader(path))
            {
                return new XmlSerializer().Read(tr);
            }
        }

        private bool IsMigrateRequired(ICoreSerializeNode rootNode)
        {
            // For example, a root HWTopology with version 1 returns true and with version 2
            // returns false, a HardwareSystemSpecification root returns true, and any other root
            // name returns false.
            switch (rootNode.Name)
            {
                case TopologyName:
                    if (rootNode.Version == 1)
                    {
                        return true;
                    }
                    break;
                case "HardwareSystemSpecification":
                    return true;
            }
            return false;
        }

        private static SignalPosition MakeDeserializedSignalPosition(string portId)
        {
            // For example, "Port_2_5_X" becomes "2_5_X" and splits into {"2", "5", "X"}. The first
            // segment gives the sub-port 2, the second the port 5, and the third the type "X".
            portId = portId.Substring(PortPrefix.Length);
            var ids = portId.Split('_');
            var portNumber = Convert.ToUInt32(ids[1]);
            var subPortNumber = Convert.ToUInt32(ids[0]);
            var type = ids[2];
            return new SignalPosition(portNumber, subPortNumber, type);
        }

        private static bool HasNoConnector(ITopology topology)
        {
            const string Type = "CON";
            // Counts only the elements returned for the type "CON".
            return (topology.GetElements(Type).Count == 0);
        }

        /// <summary>
        /// Elements are read by position, not by their Slot names. For example, Slot01 "1 2" and
        /// Slot02 "" give {{1, 2}, {}}. A node without elements gives null, so both a null array
        /// and an empty outer array written by SerializeMultiDimArray read back as null.
        /// </summary>
        private static void ReadMultiDimArray<T>(ICoreSerializeNode sn, out T[][] array)
        {
            if (sn.Elements.Count == 0)
            {
                array = null;
                return;
            }
            array = new T[sn.Elements.Count][];
            for (var i = 0; i < sn.Elements.Count; i++)
            {
                T[] map;
                DeserializeArray(sn.Elements.Item(i), out map);
                array[i] = map;
            }
        }

        private void RecurseSerialization(IHWMemento obj, ICoreSerializeNode rootNode)
        {
            // The child is named after ModuleType before dispatch. DeserializeElement switches on
            // the same name, so both sides must use the same names.
            var node = rootNode.Nodes.Create(obj.ModulePosition.ModuleType);
            switch (obj.ModulePosition.ModuleType)
            {
                case "SC":
                case "PS":
                case "TRX":
                    SerializeHWModule(obj, node);
                    break;

                case "CON":
                    SerializeConnector(node, obj);
                    break;

                case "Board":
                    SerializeBoard(node, obj);
                    break;

                case "MC":
                    SerializeCNNode(node, obj);
                    break;

                case "System":
                    SerializeTopologyElement(obj, node);
                    break;

                case "Rack":
                    SerializeRack(node, obj);
                    break;

                case "IONode":
                    // The memento of an IONode must implement IIONodeMemento, or this cast throws
                    // InvalidCastException.
                    SerializeIONode(node, (IIONodeMemento)obj);
                    break;

                // Types such as COM, SUP, CN, Unit and AngleUnit get only base data, Properties
                // and optional InternalWiring. DeserializeElement reads these names back through
                // DeserializeHardwareObject.
                default:
                    SerializeHardwareObject(obj, node);
                    break;
            }
        }

        /// <summary>
        /// Joins values with a trailing space and trims the result. For example, {3, 0, 7} gives "3
        /// 0 7" and an empty array gives "". A null map leaves Value untouched.
        /// </summary>
        private static void SerializeArray<T>(ICoreSerializeElement sn, T[] map)
        {
            if (map != null)
            {
                var chans = new StringBuilder();
                foreach (var iCh in map)
                {
                    chans.Append(iCh.ToString());
                    chans.Append(" ");
                }
                sn.Value = chans.ToString().Trim();
            }
        }

        /// <summary>
        /// The Position value and its TypeId attribute form the pair that ModulePositionFactory.Get
        /// takes back on reading. DeviceName is written for each object, so reading it does not
        /// need the fallback.
        /// </summary>
        private static void SerializeBaseInformation(ICoreSerializeNode n, IHWMemento obj)
        {
            var position = n.Elements.Create(Position);
            position.Value = obj.ModulePosition.GetId();
            position.Attributes.Create(TypeId).Value = obj.ModulePosition.Type;

            n.Elements.Create(Name).Value = obj.Name;
            n.Elements.Create(DeviceName).Value = obj.DeviceName;
        }

        /// <summary>
        /// The routing nodes are created even when the mapping is null, so the children stay at
        /// indices 1 and 2 for DeserializeBoard.
        /// </summary>
        private static void SerializeBoard(ICoreSerializeNode pVal, IHWMemento board)
        {
            SerializeHardwareObject(board, pVal);
            SerializeRouting(pVal.Nodes.Create(AnalogRouting), board, AnalogRouting);
            SerializeRouting(pVal.Nodes.Create(DigitalRouting), board, DigitalRouting);
        }

        private static void SerializeCNNode(ICoreSerializeNode pVal, IHWMemento cnNode)
        {
            SerializeHardwareObject(cnNode, pVal);
        }

        private static void SerializeConnector(ICoreSerializeNode node, IHWMemento connector)
        {
            SerializeHardwareObject(connector, node);
        }

        /// <summary>
        /// The Properties node is created even when there is no serializable data, keeping it at
        /// child 0 where DeserializeDMData expects it. Text is filtered only after the data has
        /// been written.
        /// </summary>
        private static void SerializeDMData(ICoreSerializeNode hardwareObjectNode, IHWMemento obj)
        {
            if (hardwareObjectNode != null)
            {
                var properties = hardwareObjectNode.Nodes.Create(Properties);
                var serializeElement = GetSerializableElement(obj.Properties);
                if (serializeElement != null)
                {
                    serializeElement.Write(properties);
                    StripInvalidCharacters(properties);
                }
            }
        }

        private delegate bool Filter(ICoreSerializeElement element);

        /// <summary>
        /// Every string-valued element in the subtree, at any depth, goes through UTF-8 bytes,
        /// StripInvalidBytes and back to a string. Elements with non-string values are passed over
        /// by the filter.
        /// </summary>
        public static void StripInvalidCharacters(ICoreSerializeNode sn)
        {
            foreach (var element in TraverseElements(sn, x => x.Value is string))
            {
                var bytes = Encoding.UTF8.GetBytes((string)element.Value);
                element.Value = Encoding.UTF8.GetString(bytes.StripInvalidBytes());
            }
        }

        /// <summary>
        /// Yields the start node, then every node below it, each once, so that the elements of
        /// the whole tree are filtered.
        /// </summary>
        private static IEnumerable<ICoreSerializeNode> TraverseNodes(ICoreSerializeNode sn)
        {
            yield return sn;
            for (var i = 0; i < sn.Nodes.Count; i++)
            {
                foreach (var next in TraverseNodes(sn.Nodes.Item(i)))
                {
                    yield return next;
                }
            }
        }

        /// <summary>
        /// Evaluates lazily and applies the filter to each element of each node yielded by
        /// TraverseNodes.
        /// </summary>
        private static IEnumerable<ICoreSerializeElement> TraverseElements(ICoreSerializeNode node, Filter filter)
        {
            foreach (var serializeNode in TraverseNodes(node))
            {
                for (var i = 0; i < serializeNode.Elements.Count; i++)
                {
                    if (filter(serializeNode.Elements.Item(i)))
                    {
                        yield return serializeNode.Elements.Item(i);
                    }
                }
            }
        }

        /// <summary>
        /// Base data and Properties come first, then the inventory nodes, so the channel maps start
        /// at child 1 as DeserializeInventoryData expects.
        /// </summary>
        private static void SerializeHWModule(IHWMemento module, ICoreSerializeNode n)
        {
            SerializeHardwareObject(module, n);

            var initParameter = GetModuleInventory(module);

            SerializeInventoryData(n, initParameter);
        }

        /// <summary>
        /// Writes the base elements, then the Properties node as child 0, then an InternalWiring
        /// element only when the inventory holds one. Of the readers, only DeserializeIONode reads
        /// InternalWiring back.
        /// </summary>
        private static void SerializeHardwareObject(IHWMemento obj, ICoreSerializeNode pVal)
        {
            SerializeBaseInformation(pVal, obj);
            SerializeDMData(pVal, obj);
            var wiring = obj.GetInventory(InternalWiring);
            if (wiring != null)
            {
                pVal.Elements.Create(InternalWiring).Value = wiring;
            }
        }

        /// <summary>
        /// Each signal is written with port 0 and its pin number and type, as a SignalId attribute,
        /// so the reader takes the SignalId branch. ChannelNo is written with ToString and read
        /// back with Convert.ToUInt32.
        /// </summary>
        private static void SerializeIOChannels(IIOComponentMemento component, ICoreSerializeNode componentNode)
        {
            var channelsNode = componentNode.Nodes.Create("Channels");
            foreach (var c in component.Channels)
            {
                var channelNode = channelsNode.Nodes.Create("Channel");
                channelNode.Attributes.Create("ChannelNo").Value = c.ChannelNumber.ToString();

                var signalsNode = channelNode.Nodes.Create("Signals");
                foreach (var signal in c.Signals)
                {
                    var position = new SignalPosition(0, signal.Pin.PinNumber, signal.Pin.Type);
                    var signalNode = signalsNode.Nodes.Create("Signal");
                    signalNode.Attributes.Create("SignalId").Value = position.GetId();
                    signalNode.Elements.Create(Name).Value = signal.Name;
                }
            }
        }

        /// <summary>
        /// The Components node is created after Properties, making it child 1, which
        /// DeserializeIONode reads at nodeCount.
        /// </summary>
        private static void SerializeIOComponents(ICoreSerializeNode pVal, IIONodeMemento cnNode)
        {
            var componentsNode = pVal.Nodes.Create("Components");
            foreach (var component in cnNode.Components)
            {
                var componentNode = componentsNode.Nodes.Create("Component");
                SerializeIOChannels(component, componentNode);
            }
        }

        private static void SerializeIONode(ICoreSerializeNode pVal, IIONodeMemento cnNode)
        {
            SerializeHardwareObject(cnNode, pVal);
            SerializeIOComponents(pVal, cnNode);

            // A Wiring element is written only when the inventory holds wiring. On reading, its
            // presence stops the default wiring task from running.
            var wiring = cnNode.GetInventory(Wiring);
            if (wiring != null)
            {
                pVal.Elements.Create(Wiring).Value = wiring;
            }
        }

        /// <summary>
        /// Rows become elements named Slot01, Slot02 and so on. The "D2" format pads to two digits,
        /// so row index 9 gives Slot10. A null array writes no elements.
        /// </summary>
        private static void SerializeMultiDimArray<T>(ICoreSerializeNode sn, T[][] array)
        {
            if (array == null)
            {
                return;
            }
            var row = 0;
            foreach (var t in array)
            {
                SerializeArray(sn.Elements.Create(Slot + (row + 1).ToString("D2", CultureInfo.InvariantCulture)), t);
                row++;
            }
        }

        private static void SerializeRack(ICoreSerializeNode pVal, IHWMemento rack)
        {
            SerializeHardwareObject(rack, pVal);
        }

        /// <summary>
        /// routingType serves both as the name of the node the caller creates and as the inventory
        /// key. A null mapping leaves that node empty.
        /// </summary>
        private static void SerializeRouting(ICoreSerializeNode sn, IHWMemento board, string routingType)
        {
            var mapping = (uint[][])board.GetInventory(routingType);
            if (mapping != null)
            {
                SerializeMultiDimArray(sn, mapping);
            }
        }

        private void SerializeTopology(ITopology topology, ICoreSerializeNode rootNode)
        {
            // The field is shared with GetAllModulePositions, which reads it on the next line.
            this.topology = topology;
            // Initialize list of ModulePositions
            GetAllModulePositions();

            // Each element is written as a flat child of the root, in the order GetElements
            // returns. That order decides whether the System node precedes the elements that rely
            // on its device name.
            foreach (var hardwareObject in topology.GetElements(null))
            {
                RecurseSerialization(hardwareObject.GetMemento(), rootNode);
            }
        }

        private static void SerializeTopologyBaseData(ICoreSerializeNode topologyNode, IHWMemento topology)
        {
        }

        private static void SerializeTopologyElement(IHWMemento topology, ICoreSerializeNode pVal)
        {
            SerializeHardwareObject(topology, pVal);
            SerializeTopologyBaseData(pVal, topology);
        }

        private static void SetVersion(ICoreSerializeNode rootNode)
        {
            // Only version 1 is sent to migration, so files stamped 2 are read directly.
            rootNode.Version = 2;
        }

        /// <summary>
        /// Carries the data read for one element to the builder and implements IHWMemento so the
        /// builder can take it like a memento. The constructor starts with an empty inventory.
        /// SetInventoryData replaces the dictionary reference rather than copying it. Since this is
        /// a struct, that change affects only the variable it is called on.
        /// </summary>
        private struct HardwareObjectInfo : IHWMemento
        {
            private readonly string deviceName;

            private readonly string name;

            private readonly ModulePosition position;

            private readonly INode properties;

            private IDictionary<string, object> inventoryData;

            internal HardwareObjectInfo(ModulePosition position, INode properties, string name, string deviceName)
            {
                this.position = position;
                this.properties = properties;
                this.name = name;
                this.deviceName = deviceName;
                this.inventoryData = new Dictionary<string, object>();
            }

            public string DeviceName
            {
                get { return deviceName; }
            }

            public ModulePosition ModulePosition
            {
                get { return position; }
            }

            public string Name
            {
                get { return name; }
            }

            public INode Properties
            {
                get { return properties; }
            }

            public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
            {
                return inventoryData.GetEnumerator();
            }

            /// <summary>
            /// A missing key yields null rather than throwing.
            /// </summary>
            public object GetInventory(string name)
            {
                object result;
                inventoryData.TryGetValue(name, out result);
                return result;
            }

            internal void SetInventoryData(IDictionary<string, object> inventory)
            {
                inventoryData = inventory;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return inventoryData.GetEnumerator();
            }
        }
    }
}
