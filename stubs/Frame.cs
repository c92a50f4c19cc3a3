// Stand-in for the host server's hardware frame types; the host server itself is not here.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using torneTec.HostCoreServer.HWSystem.DataStorage;

namespace torneTec.HostCoreServer.HWSystem.Frame
{
    /// <summary>What an object was built with: name, position, device name, properties and inventory.</summary>
    public interface IHWMemento : IEnumerable<KeyValuePair<string, object>>
    {
        string DeviceName { get; }

        ModulePosition ModulePosition { get; }

        string Name { get; }

        INode Properties { get; }

        object GetInventory(string name);
    }

    public interface IHardwareObject
    {
        ModulePosition ModulePosition { get; }

        IHWMemento GetMemento();
    }

    public interface IHWModule : IHardwareObject
    {
        INode Properties { get; }
    }

    /// <summary>A hardware system: itself the first of its elements.</summary>
    public interface ITopology : IHardwareObject
    {
        string DeviceName { get; }

        /// <summary>Gives the elements of the given module type, or all of them for null.</summary>
        IList<IHardwareObject> GetElements(string type);

        void InitializeStructure();
    }

    public interface IRunTask
    {
        void Run(string task);
    }

    public interface IIONode : IHardwareObject
    {
        IIOComponentCreator GetComponentCreator();
    }

    public interface IIOComponentCreator
    {
        IIOComponent AddComponent();
    }

    public interface IIOComponent
    {
        IIOChannelCreator GetChannelCreator();
    }

    public interface IIOChannelCreator
    {
        IIOChannel AddChannel(uint channelNumber);
    }

    public interface IIOChannel
    {
        INode Properties { get; }

        IIOSignalCreator GetSignalCreator();
    }

    public interface IIOSignalCreator
    {
        void AddSignal(string name, SignalPosition position);
    }

    public interface IIONodeMemento : IHWMemento
    {
        IEnumerable<IIOComponentMemento> Components { get; }
    }

    public interface IIOComponentMemento
    {
        IEnumerable<IIOChannelMemento> Channels { get; }
    }

    public interface IIOChannelMemento
    {
        uint ChannelNumber { get; }

        IEnumerable<IIOSignalMemento> Signals { get; }
    }

    public interface IIOSignalMemento
    {
        string Name { get; }

        IIOPin Pin { get; }
    }

    public interface IIOPin
    {
        uint PinNumber { get; }

        string Type { get; }
    }

    /// <summary>
    /// Where a module sits: six numbers, outermost first, its module type ("System", "SC", ...) and
    /// the type of its system. Its id is "&lt;module type&gt;:n1.n2.n3.n4.n5.n6".
    /// </summary>
    public class ModulePosition
    {
        private readonly int[] numbers;

        public ModulePosition(int n1, int n2, int n3, int n4, int n5, int n6, string moduleType)
            : this("", moduleType, new[] { n1, n2, n3, n4, n5, n6 })
        {
        }

        internal ModulePosition(string type, string moduleType, int[] numbers)
        {
            Type = type;
            ModuleType = moduleType;
            this.numbers = numbers;
        }

        public string ModuleType { get; }

        public string Type { get; }

        public string GetId()
        {
            return ModuleType + ":" + string.Join(".", numbers.Select(n => n.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public static class ModulePositionFactory
    {
        /// <summary>Gives the position of the given system type and id (see <see cref="ModulePosition.GetId"/>).</summary>
        public static ModulePosition Get(string type, string id)
        {
            var parts = id.Split(':');
            var numbers = parts[1].Split('.').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            return new ModulePosition(type, parts[0], numbers);
        }
    }

    /// <summary>Where a signal sits: port, sub port and type; its id is "port.subPort.type".</summary>
    public class SignalPosition
    {
        public SignalPosition(uint port, uint subPort, string type)
        {
            Port = port;
            SubPort = subPort;
            Type = type;
        }

        public SignalPosition(string id)
        {
            var parts = id.Split('.', 3);
            Port = uint.Parse(parts[0], CultureInfo.InvariantCulture);
            SubPort = uint.Parse(parts[1], CultureInfo.InvariantCulture);
            Type = parts[2];
        }

        public uint Port { get; }

        public uint SubPort { get; }

        public string Type { get; }

        public string GetId()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Port, SubPort, Type);
        }
    }

    /// <summary>Compares module positions; the serializer only asks for one.</summary>
    public interface IModulePositionCompare
    {
    }

    public static class ModulePositionCompareFactory
    {
        public static IModulePositionCompare GetComparer()
        {
            return new ModulePositionCompare();
        }

        private class ModulePositionCompare : IModulePositionCompare
        {
        }
    }
}
