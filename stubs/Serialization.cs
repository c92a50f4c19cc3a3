// Stand-in for the host server's serializer contracts; the host server itself is not here.
using System;
using System.IO;
using torneTec.HostCoreServer.HWSystem.Frame;

namespace torneTec.HostCoreServer.Serialization
{
    /// <summary>Writes a topology.</summary>
    public interface ISerializer
    {
        void Serialize(ITopology topology, string filename);

        void Serialize(ITopology topology, Stream stream);
    }

    /// <summary>Reads a topology.</summary>
    public interface IDeserializer
    {
        ITopology Deserialize(string filename);

        ITopology Deserialize(Stream stream);
    }

    /// <summary>Names the system and the kind of serializer that a class is, for the host to find it by.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SerializerAttribute : Attribute
    {
        public SerializerAttribute()
        {
        }

        public SerializerAttribute(string system)
        {
            System = system;
        }

        public string System { get; set; }

        public string Serializer { get; set; }
    }
}
