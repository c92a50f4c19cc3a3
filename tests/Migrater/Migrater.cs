// A migration reader for the tests only: the host's own is not here. It rebuilds the System node of
// a version-1 topology through the topology builder.
using System.IO;
using torneTec.HostCoreServer.CoreXMLSerializerClass;
using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.HWSystem.Frame.Builder;
using torneTec.HostCoreServer.Serialization;

[Serializer(System = "RapidPro", Serializer = "Migrate")]
public class Migrater : IDeserializer
{
    public ITopology Deserialize(string filename)
    {
        using (var stream = File.OpenRead(filename))
        {
            return Deserialize(stream);
        }
    }

    public ITopology Deserialize(Stream stream)
    {
        var system = new XmlSerializer().Read(new StreamReader(stream)).Nodes.Item(0);
        var type = (string)system.Elements.Item("DeviceName").Value;
        var builder = new TopologyBuilder();
        var topology = builder.CreateTopology((string)system.Elements.Item("Name").Value, ModulePositionFactory.Get(type, (string)system.Elements.Item("Position").Value), null);
        builder.SetSystemType(type);
        return topology;
    }
}
