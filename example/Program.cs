// Does the host server's part: finds the serializer by its [Serializer] attribute, loads a
// topology file, prints its elements and saves it again.
using System;
using System.Linq;
using System.Reflection;
using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.HWSystem.Helpers;
using torneTec.HostCoreServer.HWSystem.Serialization;
using torneTec.HostCoreServer.Serialization;

// Takes the input and output paths as its two arguments, loads the topology, writes one line per
// element and saves the topology to the second path; it returns 2 for wrong usage, 1 when loading
// throws or gives null, and 0 otherwise.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Example <topology.xml> <saved.xml>");
    return 2;
}

// Loading the serialization assembly first puts its types among the ones that the attribute search
// below scans.
Assembly.Load("torneTec.HostCoreServer.HWSystem.Serialization");
var deserializer = AssemblyLoader.CreateObjectHavingAttribute<IDeserializer>(new SerializerAttribute());
ITopology topology;
try
{
    topology = deserializer.Deserialize(args[0]);
}
catch (Exception e)
{
    Console.Error.WriteLine("Could not load " + args[0] + ": " + e.Message);
    return 1;
}
if (topology == null)
{
    Console.Error.WriteLine("Could not load " + args[0]);
    return 1;
}

// A null type asks for every element.
foreach (var element in topology.GetElements(null))
{
    var memento = element.GetMemento();
    var line = $"{memento.ModulePosition.ModuleType} \"{memento.Name}\" at {memento.ModulePosition.GetId()}";
    // Only these module types have their slot numbers and channel maps printed.
    if (memento.ModulePosition.ModuleType is "SC" or "PS" or "TRX")
    {
        var inventory = TopologySerializer.GetModuleInventory(memento);
        line += $"; slot channels {Numbers(inventory.SlotChanNo)}; connector map {Rows(inventory.IopChnlMap)}"
              + $"; analog map {Rows(inventory.AnaChnlMap)}; digital map {Rows(inventory.DigChnlMap)}";
    }
    if (memento.ModulePosition.ModuleType == "Board")
    {
        // An absent inventory entry gives null, which Rows prints as none.
        line += $"; analog routing {Rows((uint[][])memento.GetInventory("AnalogRouting"))}; digital routing {Rows((uint[][])memento.GetInventory("DigitalRouting"))}";
    }
    if (memento is IIONodeMemento ioNode)
    {
        foreach (var channel in ioNode.Components.SelectMany(c => c.Channels))
        {
            line += $"; channel {channel.ChannelNumber}: " + (channel.Signals.Any() ? string.Join(", ", channel.Signals.Select(s => $"\"{s.Name}\" pin {s.Pin.PinNumber} {s.Pin.Type}")) : "no signals");
        }
    }
    Console.WriteLine(line);
}

((ISerializer)deserializer).Serialize(topology, args[1]);
Console.WriteLine("Saved to " + args[1]);
return 0;

// For example, {1, 2, 3} prints as [1 2 3].
static string Numbers<T>(T[] row) => row == null ? "none" : "[" + string.Join(" ", row) + "]";

// Each row is bracketed, so {{1, 2}, {3}} prints as [1 2] [3].
static string Rows(uint[][] rows) => rows == null ? "none" : string.Join(" ", rows.Select(Numbers));
