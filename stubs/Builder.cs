// Stand-in for the host server's topology builder and hardware objects; the host server itself is
// not here. InitializeStructure and Run(task) belong to the host: here they only leave a mark
// (Initialized, TasksRun).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.HWSystem.DataStorage;

namespace torneTec.HostCoreServer.HWSystem.Frame.Builder
{
    /// <summary>
    /// Keeps the created hardware objects in memory, each object being its own memento, and IO
    /// nodes hold their components, channels and signals in plain lists.
    /// </summary>
    public interface ITopologyBuilder
    {
        ITopology CreateTopology(string name, ModulePosition position, INode properties);

        void SetSystemType(string systemType);

        IHardwareObject CreateHardwareObject(IHWMemento memento);

        IHardwareObject CreateHardwareObject(string name, ModulePosition position, INode properties);

        IHardwareObject CreateRack(string name, ModulePosition position, INode properties);

        IHardwareObject CreateBoard(string name, ModulePosition position, INode properties, IDictionary<string, object> values);

        IHardwareObject CreateIONode(string name, ModulePosition position, INode properties);

        IIONode CreateIONode(string name, ModulePosition position, INode properties, IDictionary<string, object> values);

        IHardwareObject CreateConnector(string name, ModulePosition position, INode properties);

        INodeCreator GetNodeCreator(string name);
    }

    /// <summary>Builds one topology at a time: each object it creates is added to the last topology created by any builder.</summary>
    public class TopologyBuilder : ITopologyBuilder, INodeCreator
    {
        private static Topology topology;

        public ITopology CreateTopology(string name, ModulePosition position, INode properties)
        {
            topology = new Topology(name, position, properties);
            return topology;
        }

        public void SetSystemType(string systemType)
        {
            topology.SystemType = systemType;
        }

        public IHardwareObject CreateHardwareObject(IHWMemento memento)
        {
            return Add(new HardwareObject(memento.Name, memento.ModulePosition, memento.Properties, memento, memento.DeviceName));
        }

        public IHardwareObject CreateHardwareObject(string name, ModulePosition position, INode properties)
        {
            return Add(new HardwareObject(name, position, properties, null));
        }

        public IHardwareObject CreateRack(string name, ModulePosition position, INode properties)
        {
            return Add(new HardwareObject(name, position, properties, null));
        }

        public IHardwareObject CreateBoard(string name, ModulePosition position, INode properties, IDictionary<string, object> values)
        {
            return Add(new HardwareObject(name, position, properties, values));
        }

        public IHardwareObject CreateIONode(string name, ModulePosition position, INode properties)
        {
            return Add(new IONode(name, position, properties, null));
        }

        public IIONode CreateIONode(string name, ModulePosition position, INode properties, IDictionary<string, object> values)
        {
            return (IIONode)Add(new IONode(name, position, properties, values));
        }

        public IHardwareObject CreateConnector(string name, ModulePosition position, INode properties)
        {
            return Add(new HardwareObject(name, position, properties, null));
        }

        public INodeCreator GetNodeCreator(string name)
        {
            return this;
        }

        public INode CreateNode(string name)
        {
            return new Node(name);
        }

        private IHardwareObject Add(HardwareObject element)
        {
            element.Topology = topology;
            topology.Elements.Add(element);
            return element;
        }
    }

    /// <summary>A hardware object, which is also its own memento.</summary>
    public class HardwareObject : IHWModule, IHWMemento
    {
        private readonly string deviceName;
        private readonly Dictionary<string, object> inventory;

        /// <summary>An object given null properties gets an empty data-model node; a null device name is the system's.</summary>
        public HardwareObject(string name, ModulePosition position, INode properties, IEnumerable<KeyValuePair<string, object>> inventory, string deviceName = null)
        {
            Name = name;
            ModulePosition = position;
            Properties = properties ?? new Node(name);
            this.inventory = (inventory ?? Enumerable.Empty<KeyValuePair<string, object>>()).ToDictionary(p => p.Key, p => p.Value);
            this.deviceName = deviceName;
        }

        public virtual string DeviceName => deviceName ?? Topology?.DeviceName;

        public ModulePosition ModulePosition { get; }

        public string Name { get; }

        public INode Properties { get; }

        internal Topology Topology { get; set; }

        public IHWMemento GetMemento()
        {
            return this;
        }

        public object GetInventory(string name)
        {
            inventory.TryGetValue(name, out var value);
            return value;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return inventory.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Topology : HardwareObject, ITopology
    {
        public Topology(string name, ModulePosition position, INode properties)
            : base(name, position, properties, null)
        {
            Topology = this;
            Elements.Add(this);
        }

        public override string DeviceName => SystemType;

        public bool Initialized { get; private set; }

        internal List<IHardwareObject> Elements { get; } = new List<IHardwareObject>();

        internal string SystemType { get; set; }

        public IList<IHardwareObject> GetElements(string type)
        {
            return Elements.Where(e => type == null || e.ModulePosition.ModuleType == type).ToList();
        }

        public void InitializeStructure()
        {
            Initialized = true;
        }
    }

    /// <summary>An IO node with its components, channels and signals.</summary>
    public class IONode : HardwareObject, IIONode, IIONodeMemento, IRunTask, IIOComponentCreator
    {
        private readonly List<IOComponent> components = new List<IOComponent>();

        public IONode(string name, ModulePosition position, INode properties, IEnumerable<KeyValuePair<string, object>> inventory)
            : base(name, position, properties, inventory)
        {
        }

        public IEnumerable<IIOComponentMemento> Components => components;

        public List<string> TasksRun { get; } = new List<string>();

        public IIOComponentCreator GetComponentCreator()
        {
            return this;
        }

        public IIOComponent AddComponent()
        {
            var component = new IOComponent();
            components.Add(component);
            return component;
        }

        public void Run(string task)
        {
            TasksRun.Add(task);
        }
    }

    public class IOComponent : IIOComponent, IIOComponentMemento, IIOChannelCreator
    {
        private readonly List<IOChannel> channels = new List<IOChannel>();

        public IEnumerable<IIOChannelMemento> Channels => channels;

        public IIOChannelCreator GetChannelCreator()
        {
            return this;
        }

        public IIOChannel AddChannel(uint channelNumber)
        {
            var channel = new IOChannel(channelNumber);
            channels.Add(channel);
            return channel;
        }
    }

    public class IOChannel : IIOChannel, IIOChannelMemento, IIOSignalCreator
    {
        private readonly List<IOSignal> signals = new List<IOSignal>();

        public IOChannel(uint channelNumber)
        {
            ChannelNumber = channelNumber;
            Properties = new Node("Channel");
        }

        public uint ChannelNumber { get; }

        public INode Properties { get; }

        public IEnumerable<IIOSignalMemento> Signals => signals;

        public IIOSignalCreator GetSignalCreator()
        {
            return this;
        }

        public void AddSignal(string name, SignalPosition position)
        {
            signals.Add(new IOSignal(name, position));
        }
    }

    /// <summary>A signal; its pin number is the sub port of its position.</summary>
    public class IOSignal : IIOSignalMemento, IIOPin
    {
        public IOSignal(string name, SignalPosition position)
        {
            Name = name;
            PinNumber = position.SubPort;
            Type = position.Type;
        }

        public string Name { get; }

        public IIOPin Pin => this;

        public uint PinNumber { get; }

        public string Type { get; }
    }
}
