/*
 * Builds a small hardware topology through the topology builder, saves it through the topology
 * serializer to a file, a stream or a node tree, reads it back, and compares the two copies by the
 * XML text that Describe writes for each. Other facts feed hand-written XML through LoadFile and
 * LoadStream to check how loading treats old versions, unknown nodes, positions without a TypeId
 * and IONode wiring. Text flattens an HWModuleInitParameter to one line, so that null rows, null
 * maps and empty rows show up differently in the expected strings. One fact points Console.Error
 * at a StringWriter to count logger warnings, and it puts the old writer back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using torneTec.HostCoreServer.CoreXMLSerializerClass;
using torneTec.HostCoreServer.HWSystem.DataStorage;
using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.HWSystem.Frame.Builder;
using torneTec.HostCoreServer.HWSystem.Helpers;
using torneTec.HostCoreServer.HWSystem.Serialization;
using torneTec.HostCoreServer.Serialization;
using Xunit;

public class TopologySerializerTests
{
    /// <summary>
    /// TypeId="Dev" ends in a quote before its '&gt;', so the text "&gt;Dev&lt;" occurs only in
    /// DeviceName; the Replace call further down therefore changes only the device name.
    /// </summary>
    private const string SystemXml = "<System><Position TypeId=\"Dev\">System:1.0.0.0.0.0</Position><Name>S</Name><DeviceName>Dev</DeviceName><Properties Name=\"S\"/></System>";

    [Fact]
    public void SaveAndLoadThroughFileGivesTheSameTopology()
    {
        var original = BuildTopology("Dev");
        var file = Path.GetTempFileName();
        // The object found by the "RapidPro" attribute is later cast to IDeserializer and used to
        // read the same file, so one instance must both write and read.
        var serializer = AssemblyLoader.CreateObjectHavingAttribute<ISerializer>(new SerializerAttribute("RapidPro"));
        serializer.Serialize(original, file);
        using (var reader = new StreamReader(file))
        {
            // The root of a freshly written file carries version 2; the loading facts below treat
            // version 1 as the old format.
            Assert.Equal(2, new XmlSerializer().Read(reader).Version);
        }

        var loaded = (Topology)((IDeserializer)serializer).Deserialize(file);

        Assert.True(loaded.Initialized);
        Assert.Equal(Describe(original), Describe(loaded));
        Assert.Equal(new[] { "System", "Rack", "Board", "SC", "CON", "MC", "IONode", "COM" }, loaded.GetElements(null).Select(e => e.ModulePosition.ModuleType));
        loaded.GetMemento().Properties.TryGetValue("Location", out var location);
        Assert.Equal("Lab 2", location.Value);
        // The Board's DigitalRouting inventory comes back as a uint[][] whose first row is still
        // {3}.
        Assert.Equal(new uint[] { 3 }, ((uint[][])loaded.GetElements("Board")[0].GetMemento().GetInventory("DigitalRouting"))[0]);
        Assert.Equal(Text(TopologySerializer.GetModuleInventory(original.GetElements("SC")[0].GetMemento())), Text(TopologySerializer.GetModuleInventory(loaded.GetElements("SC")[0].GetMemento())));
        var signal = ((IONode)loaded.GetElements("IONode")[0]).Components.Single().Channels.Single().Signals.Single();
        // The signal was added with SignalPosition(0, 2, "A"), so after loading its pin number is
        // 2 and its pin type is "A".
        Assert.Equal(("Sig", 2u, "A"), (signal.Name, signal.Pin.PinNumber, signal.Pin.Type));
    }

    [Fact]
    public void SaveAndLoadThroughStreamAddsTheDefaultConnectorOnlyToASmartHilWithoutOne()
    {
        var text = Describe(BuildTopology("SmartHil"));
        var root = new XmlSerializer().Read(new StringReader(text));
        Assert.Equal(("HWTopology", 2), (root.Name, root.Version));

        // The built SmartHil topology already has a CON at CON:1.1.1.1.1.0, so loading adds
        // nothing and the text is unchanged.
        Assert.Equal(text, Describe(LoadStream(text)));

        var builder = new TopologyBuilder();
        var bare = builder.CreateTopology("S", Position("System:1.0.0.0.0.0"), null);
        builder.SetSystemType("SmartHil");
        var loaded = LoadStream(Describe(bare));
        // A SmartHil system with no CON gets one connector added on load, so two elements come
        // back where one was saved.
        Assert.Equal(new[] { "System", "CON" }, loaded.GetElements(null).Select(e => e.ModulePosition.ModuleType));
    }

    [Fact]
    public void WriteAndReadOneHardwareObject()
    {
        var original = BuildTopology("Dev");
        var serializer = new TopologySerializer();
        var root = new CoreSerializeNodeClass("Objects");
        serializer.SerializeHWObject(original.GetElements("SC")[0].GetMemento(), root);
        serializer.SerializeHWObject(original.GetMemento(), root);

        // The System node is read before the card, and its result is not used.
        serializer.DeserializeHWObect(root.Nodes.Item(TopologySerializer.GetIndex(root, "System")));
        var card = serializer.DeserializeHWObect(root.Nodes.Item(TopologySerializer.GetIndex(root, "SC"))).GetMemento();

        // The card keeps its name, its position id and the "Dev" type it was built with.
        Assert.Equal(("Card", "SC:1.1.1.2.0.0", "Dev"), (card.Name, card.ModulePosition.GetId(), card.ModulePosition.Type));
        Assert.Equal(Text(TopologySerializer.GetModuleInventory(original.GetElements("SC")[0].GetMemento())), Text(TopologySerializer.GetModuleInventory(card)));
    }

    [Fact]
    public void InventoryDataRoundTripKeepsNullRowsNullArraysAndEmptyArraysApart()
    {
        // The arguments are analog, digital, connector, digital-in, digital-out, slot-channel,
        // generic flags and diag mask, in that order: a two-row analog map with a null second row,
        // a null digital map, a connector map with one empty row, an empty digital-in mask, a null
        // digital-out mask, slot channels [3 4], then 5 and 6.
        var data = new HWModuleInitParameter(new[] { new uint[] { 1, 2 }, null }, null, new[] { new uint[0] }, new int[0], null, new[] { 3, 4 }, 5, 6);
        var node = new CoreSerializeNodeClass("SC");
        TopologySerializer.SerializeInventoryData(node, data);
        var xml = new StringWriter();
        new XmlSerializer().Write(xml, node);

        // The serialized node is written as XML text and parsed again, so the check covers the
        // text form as well as the node tree.
        var back = TopologySerializer.DeserializeInventoryData(new XmlSerializer().Read(new StringReader(xml.ToString())), 0);

        // Reading left to right: slot channels [3 4], an empty digital-in mask, a null digital-out
        // mask; a connector map with one empty row; an analog map of [1 2] and a null row; no
        // digital map; then flags 5 and mask 6.
        Assert.Equal("[3 4] [] none | [] | [1 2] none | none | 5 6", Text(back));
    }

    [Fact]
    public void GetModuleInventoryGivesNullForNoMementoAndZeroForMissingMasks()
    {
        Assert.Null(TopologySerializer.GetModuleInventory(null));
        // The memento has only a ChnlCnt entry, with no GenericFlags or DiagInfoMask.
        var memento = new HardwareObject("Card", Position("SC:1.1.1.2.0.0"), null, new Dictionary<string, object> { { "ChnlCnt", new[] { 1 } } });

        var inventory = TopologySerializer.GetModuleInventory(memento);

        // The two missing masks come back as 0 rather than causing an error.
        Assert.Equal((0, 0), (inventory.DiagInfoMask, inventory.GenericFlags));
    }

    [Fact]
    public void InitParametersKeepEachSignalCategory()
    {
        uint[] analog = { 1 }, digital = { 2 };
        var single = new HWModuleInitParameter(null, digital, analog, 3, 4, 5, 6, 7);
        // With the single-row constructor, a null analog argument leaves out the "Analog" key, and
        // the third argument is stored under "Connector".
        Assert.Equal(new[] { "Connector", "Digital" }, single.SignalChannelMap.Keys.OrderBy(k => k));
        Assert.Same(analog, single.SignalChannelMap["Connector"].ChannelMask[0]);
        // Each single int becomes a one-element mask: 3, 4 and 5 give {3}, {4} and {5}.
        Assert.Equal(new[] { 3, 4, 5 }, single.DigInMask.Concat(single.DigOutMask).Concat(single.SlotChanNo));

        var ports = new List<KeyValuePair<SignalPosition[], int>>();
        var multi = new HWModuleInitParameter(new uint[][] { null }, new[] { digital }, null, new[] { 3 }, null, new[] { 5 }, 6, 7, ports);
        // With the array constructor all three keys are present, even for a null connector map and
        // an analog map whose only row is null.
        Assert.Equal(new[] { "Analog", "Connector", "Digital" }, multi.SignalChannelMap.Keys.OrderBy(k => k));
        Assert.Null(multi.AnaChnlMap);
        Assert.Same(digital, multi.DigChnlMap[0]);
        Assert.Same(ports, multi.VirtualPorts);

        var map = new Dictionary<string, SignalInventoryInformation> { { "Analog", new SignalInventoryInformation(new[] { analog }) } };
        var fromMap = new HWModuleInitParameter(new[] { 5 }, 6, 7, map);
        Assert.Same(analog, fromMap.AnaChnlMap[0]);
        // A map built without a "Connector" entry leaves IopChnlMap null.
        Assert.Null(fromMap.IopChnlMap);
    }

    [Fact]
    public void TopologyReaderRebuildsOnlyTheSystemAndCannotWrite()
    {
        var file = Path.GetTempFileName();
        new TopologySerializer().Serialize(BuildTopology("Dev"), file);
        var reader = AssemblyLoader.CreateObjectHavingAttribute<IDeserializer>(new SerializerAttribute("Topology"));

        var topology = reader.Deserialize(file);

        // The file holds eight elements, but this reader gives back only the System.
        Assert.Equal(new[] { "System" }, topology.GetElements(null).Select(e => e.ModulePosition.ModuleType));
        Assert.Throws<NotSupportedException>(() => ((ISerializer)reader).Serialize(topology, file));
    }

    [Fact]
    public void StripInvalidCharactersCleansEveryNodeOfTheTree()
    {
        var root = new CoreSerializeNodeClass("Properties");
        root.Elements.Create("a").Value = "a\u0001b";
        var child = root.Nodes.Create("Child");
        child.Elements.Create("c").Value = "c\u0002";
        child.Elements.Create("n").Value = 5;
        child.Elements.Create("z").Value = null;
        child.Nodes.Create("Grandchild").Elements.Create("d").Value = "\u001Fd";

        TopologySerializer.StripInvalidCharacters(root);

        Assert.Equal(("ab", "c", "d"), (root.Elements.Item("a").Value, child.Elements.Item("c").Value, child.Nodes.Item(0).Elements.Item("d").Value));
        Assert.Equal(5, child.Elements.Item("n").Value);
        Assert.Null(child.Elements.Item("z").Value);
    }

    [Fact]
    public void LoadingAnEmptyNameThrowsAndAnOldFormatGoesToTheMigraterIfOneIsFound()
    {
        // An empty file name throws ArgumentNullException, not some other argument exception.
        Assert.Throws<ArgumentNullException>(() => new TopologySerializer().Deserialize(""));
        var error = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try
        {
            // Without a migrater assembly loaded, a version-1 file loads as null and a warning is
            // logged.
            Assert.Null(LoadFile("<HWTopology Version=\"1\">" + SystemXml + "</HWTopology>"));
            // A HardwareSystemSpecification root is also treated as the old format, so it too
            // gives null and one warning.
            Assert.Null(LoadFile("<HardwareSystemSpecification/>"));
        }
        finally
        {
            // The original error writer is restored in finally, so the process's error output goes
            // back to it even when an assertion fails.
            Console.SetError(error);
        }
        // Split returns one more piece than there are matches, so a result of 2 means exactly two
        // warnings, one for each load above.
        Assert.Equal(2, log.ToString().Split("No migrater found").Length - 1);

        // Loaded only now, so that it is not found above: the migrater gets the whole stream, and
        // the SmartHil system it gives, with no CON, gets the default connector.
        Assembly.Load("Migrater");
        var migrated = LoadStream("<HWTopology Version=\"1\">" + SystemXml.Replace(">Dev<", ">SmartHil<") + "</HWTopology>");
        Assert.Equal(new[] { "System", "CON" }, migrated.GetElements(null).Select(e => e.ModulePosition.ModuleType));
    }

    [Fact]
    public void LoadingSkipsUnknownNodesAndTakesTheSystemTypeForAPositionWithoutTypeId()
    {
        // The Gadget node is not a known element and is skipped; the Rack's Position has no TypeId
        // attribute.
        var topology = LoadFile("<HWTopology Version=\"2\">" + SystemXml + "<Gadget><Name>G</Name></Gadget>"
            + "<Rack><Position>Rack:1.1.0.0.0.0</Position><Name>R</Name><Properties Name=\"R\"/></Rack></HWTopology>");

        Assert.Equal(new[] { "System", "Rack" }, topology.GetElements(null).Select(e => e.ModulePosition.ModuleType));
        // The Rack takes "Dev" from the system's type.
        Assert.Equal("Dev", topology.GetElements("Rack")[0].ModulePosition.Type);
    }

    [Fact]
    public void LoadingAnIONodeRunsDefaultWiringOnlyWithoutWiringAndReadsOldPortSignals()
    {
        // Node 1 has a Wiring element and a signal in the old Port_2_5_A element form; node 2 has
        // neither.
        var topology = LoadFile("<HWTopology Version=\"2\">" + SystemXml
            + IONodeXml(1, "<Wiring>W</Wiring>", "<Port_2_5_A><Name>Old</Name></Port_2_5_A>") + IONodeXml(2, "", "") + "</HWTopology>");

        var nodes = topology.GetElements("IONode").Cast<IONode>().ToList();
        Assert.Empty(nodes[0].TasksRun);
        Assert.Equal(new[] { "Migrate.DefaultWiring" }, nodes[1].TasksRun);
        var signal = nodes[0].Components.Single().Channels.Single().Signals.Single();
        // The old element name Port_2_5_A yields pin number 2 and pin type "A", and the signal's
        // name comes from its Name child.
        Assert.Equal(("Old", 2u, "A"), (signal.Name, signal.Pin.PinNumber, signal.Pin.Type));
    }

    /// <summary>
    /// Builds one element of each module type, System, Rack, Board, SC, CON, MC, IONode and COM,
    /// with every position given the same system type; the facts above depend on that order and on
    /// these exact values.
    /// </summary>
    private static ITopology BuildTopology(string systemType)
    {
        var builder = new TopologyBuilder();
        var properties = new Node("Bench");
        properties.AddOrUpdateValue("Location", "Lab\u0001 2");
        var topology = builder.CreateTopology("Bench", Position("System:1.0.0.0.0.0", systemType), properties);
        builder.SetSystemType(systemType);
        builder.CreateRack("Rack", Position("Rack:1.1.0.0.0.0", systemType), null);
        builder.CreateBoard("Board", Position("Board:1.1.1.0.0.0", systemType), null, new Dictionary<string, object>
        {
            { "AnalogRouting", new[] { new uint[] { 1, 2 } } },
            { "DigitalRouting", new[] { new uint[] { 3 } } },
        });
        // The card's inventory includes a null analog row and an empty connector row, so the round
        // trip must keep those two apart.
        builder.CreateHardwareObject(new HardwareObject("Card", Position("SC:1.1.1.2.0.0", systemType), null, new Dictionary<string, object>
        {
            { "AnaChnlMap", new[] { new uint[] { 0, 1 }, null } },
            { "IopChnlMap", new[] { new uint[] { 4 }, new uint[0] } },
            { "ChnlCnt", new[] { 2, 0 } },
            { "DigInMask", new[] { 8 } },
            { "GenericFlags", 1 },
            { "DiagInfoMask", 4 },
        }));
        builder.CreateConnector("Connector", Position("CON:1.1.1.1.1.0", systemType), null);
        builder.CreateIONode("Carrier", Position("MC:1.1.2.0.0.0", systemType), null);
        var ioNode = builder.CreateIONode("Box", Position("IONode:1.1.3.0.0.0", systemType), null, new Dictionary<string, object> { { "Wiring", "X1" } });
        // Adds one component with channel 7 and one signal on pin 2 of type "A"; the first fact
        // checks this signal after loading.
        ioNode.GetComponentCreator().AddComponent().GetChannelCreator().AddChannel(7).GetSignalCreator().AddSignal("Sig", new SignalPosition(0, 2, "A"));
        builder.CreateHardwareObject("Bus", Position("COM:1.1.4.0.0.0", systemType), null);
        return topology;
    }

    private static ModulePosition Position(string id, string type = "SmartHil")
    {
        return ModulePositionFactory.Get(type, id);
    }

    /// <summary>The topology as the stream serializer writes it.</summary>
    private static string Describe(ITopology topology)
    {
        // The stream serializer's UTF-8 text is used as the comparison key, so two topologies
        // count as equal when it writes the same text for both.
        var stream = new MemoryStream();
        new TopologySerializer().Serialize(topology, stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string IONodeXml(int number, string wiring, string signals)
    {
        // The number goes into the third field of the position, which gives each node its own id;
        // wiring and signals are inserted as raw XML.
        return $"<IONode><Position>IONode:1.1.{number}.0.0.0</Position><Name>N</Name>{wiring}<Properties Name=\"N\"/>"
            + $"<Components><Component><Channels><Channel ChannelNo=\"1\"><Signals>{signals}</Signals></Channel></Channels></Component></Components></IONode>";
    }

    private static ITopology LoadFile(string xml)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, xml);
        return new TopologySerializer().Deserialize(file);
    }

    private static ITopology LoadStream(string xml)
    {
        return new TopologySerializer().Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
    }

    private static string Text(HWModuleInitParameter p)
    {
        // A null row prints "none" and an empty row prints "[]", which keeps the cases apart in
        // expected strings.
        string Numbers<T>(T[] row) => row == null ? "none" : "[" + string.Join(" ", row) + "]";
        string Rows(uint[][] rows) => rows == null ? "none" : string.Join(" ", rows.Select(Numbers));
        // Masks, connector map, analog map, digital map and the two flag values form five sections
        // joined by " | ".
        return string.Join(" | ", Numbers(p.SlotChanNo) + " " + Numbers(p.DigInMask) + " " + Numbers(p.DigOutMask),
            Rows(p.IopChnlMap), Rows(p.AnaChnlMap), Rows(p.DigChnlMap), p.GenericFlags + " " + p.DiagInfoMask);
    }
}
