namespace torneTec.HostCoreServer.HWSystem.Serialization
{
    using System;
    using System.Collections.Generic;

    using torneTec.HostCoreServer.CoreXMLSerializerClass;
    using torneTec.HostCoreServer.HWSystem.Frame;
    using torneTec.HostCoreServer.Serialization;

    /// <summary>
    /// Provides something like a data struct which countains all relevant engine load parameters.
    /// </summary>
    public class HWModuleInitParameter
    {
        /// <summary>
        /// Defines the slot and channel number for one slot.
        /// </summary>
        private readonly int[] slotChanNo;

        /// <summary>
        /// All virtual ports.
        /// </summary>
        private IList<KeyValuePair<SignalPosition[], int>> virtualPorts;

        /// <summary>
        /// Mask with information about detected errors.
        /// </summary>
        private readonly int diagInfoMask;

        /// <summary>
        /// Bit mask for features like only partial loading.
        /// </summary>
        private readonly int genericFlags;

        /// <summary>
        /// A dictionary which stores mask arrays.
        /// </summary>
        private IDictionary<string, SignalInventoryInformation> signalChannelMap = new Dictionary<string, SignalInventoryInformation>();

        /// <summary>
        /// Initializes a new instance of the HWModuleInitParameter class.
        /// </summary>
        /// <param name="anaChnlMap">Initialize the analog channel map.</param>
        /// <param name="digChnlMap">Initialize the digital channel map.</param>
        /// <param name="iopChnlMap">Initialize the connector channel map.</param>
        /// <param name="digInMask">Initialize the digital in mask.</param>
        /// <param name="digOutMask">Initialize the digital out mask.</param>
        /// <param name="slotChanNo">Initialize the slot('s) channel number(s).</param>
        /// <param name="genericFlags">Initialize the generic flags.</param>
        /// <param name="diagInfoMask">Initialize the diagnostic information mask.</param>
        public HWModuleInitParameter(uint[] anaChnlMap, uint[] digChnlMap, uint[] iopChnlMap, int digInMask, int digOutMask, int slotChanNo, int genericFlags, int diagInfoMask)
        {
            // Each map is wrapped as a one-row jagged array, so a single slot reads back as
            // AnaChnlMap[0], DigChnlMap[0] or IopChnlMap[0]. A null map leaves its key out of the
            // dictionary altogether.
            if (anaChnlMap != null)
            {
                this.signalChannelMap.Add("Analog", new SignalInventoryInformation(new[] { anaChnlMap }));
            }

            if (iopChnlMap != null)
            {
                this.signalChannelMap.Add("Connector", new SignalInventoryInformation(new[] { iopChnlMap }));
            }

            if (digChnlMap != null)
            {
                // The digital masks are kept only when a digital channel map is given; with a null
                // digChnlMap, digInMask and digOutMask are dropped and DigInMask and DigOutMask
                // return null.
                var info = new SignalInventoryInformation(new[] { digChnlMap }, new[] { digInMask }, new[] { digOutMask });
                this.signalChannelMap.Add("Digital", info);
            }

            // Wrapped as a one-element array so that SlotChanNo has the same shape as in the
            // multi-slot constructors.
            this.slotChanNo = new[] { slotChanNo };
            this.genericFlags = genericFlags;
            this.diagInfoMask = diagInfoMask;
        }

        /// <summary>
        /// Initializes a new instance of the HWModuleInitParameter class with all parameters.
        /// </summary>
        /// <param name="slotChanNo">Channel number arrays dependent from the slot number.</param>
        /// <param name="genericFlags">Initialize generic flags for all slots.</param>
        /// <param name="diagInfoMask">Initialize diagnostic information mask for all slots.</param>
        /// <param name="signalChannelMap">Initialize signal channel maps for all slots.</param>
        public HWModuleInitParameter(int[] slotChanNo, int genericFlags, int diagInfoMask, IDictionary<string, SignalInventoryInformation> signalChannelMap)
        {
            // The dictionary is stored by reference, so later changes by the caller show through
            // SignalChannelMap and the map getters. A null dictionary is accepted; the getters
            // then return null.
            this.signalChannelMap = signalChannelMap;

            this.slotChanNo = slotChanNo;
            this.genericFlags = genericFlags;
            this.diagInfoMask = diagInfoMask;
        }

        /// <summary>
        /// Initializes a new instance of the HWModuleInitParameter class.
        /// </summary>
        /// <param name="anaChnlMap">Initialize the analog channel map.</param>
        /// <param name="digChnlMap">Initialize the digital channel map.</param>
        /// <param name="iopChnlMap">Initialize the connector channel map.</param>
        /// <param name="digInMask">Initialize the digital in mask.</param>
        /// <param name="digOutMask">Initialize the digital out mask.</param>
        /// <param name="slotChanNo">Initialize the slot('s) channel number(s).</param>
        /// <param name="genericFlags">Initialize the generic flags.</param>
        /// <param name="diagInfoMask">Initialize the diagnostic information mask.</param>
        public HWModuleInitParameter(uint[][] anaChnlMap, uint[][] digChnlMap, uint[][] iopChnlMap, int[] digInMask, int[] digOutMask, int[] slotChanNo, int genericFlags, int diagInfoMask)
        {
            // All three keys are always added here, even when a map is null or holds only null
            // rows; in that case the entry exists but its ChannelMask is null, unlike the
            // single-slot constructor, which leaves the key out.
            this.signalChannelMap.Add("Analog", new SignalInventoryInformation(CheckIfAllDimensionsAreNull(anaChnlMap)));
            this.signalChannelMap.Add("Connector", new SignalInventoryInformation(CheckIfAllDimensionsAreNull(iopChnlMap)));
            // The digital masks are passed on as given, even when CheckIfAllDimensionsAreNull
            // turns the channel map into null, so DigInMask and DigOutMask can be non-null while
            // DigChnlMap is null.
            this.signalChannelMap.Add("Digital", new SignalInventoryInformation(CheckIfAllDimensionsAreNull(digChnlMap), digInMask, digOutMask));
            this.slotChanNo = slotChanNo;
            this.genericFlags = genericFlags;
            this.diagInfoMask = diagInfoMask;
        }

        /// <summary>
        /// Initializes a new instance of the HWModuleInitParameter class.
        /// </summary>
        /// <param name="anaChnlMap">Initialize the analog channel map.</param>
        /// <param name="digChnlMap">Initialize the digital channel map.</param>
        /// <param name="iopChnlMap">Initialize the connector channel map.</param>
        /// <param name="digInMask">Initialize the digital in mask.</param>
        /// <param name="digOutMask">Initialize the digital out mask.</param>
        /// <param name="slotChanNo">Initialize the slot('s) channel number(s).</param>
        /// <param name="genericFlags">Initialize the generic flags.</param>
        /// <param name="diagInfoMask">Initialize the diagnostic information mask.</param>
        /// <param name="virtualPorts">Virtual port assignments.</param>
        public HWModuleInitParameter(uint[][] anaChnlMap, uint[][] digChnlMap, uint[][] iopChnlMap, int[] digInMask, int[] digOutMask, int[] slotChanNo, int genericFlags, int diagInfoMask, IList<KeyValuePair<SignalPosition[], int>> virtualPorts)
            : this(anaChnlMap, digChnlMap, iopChnlMap, digInMask, digOutMask, slotChanNo, genericFlags, diagInfoMask)
        {
            // Runs after the chained constructor has filled the channel maps, slots, flags and
            // mask; virtualPorts may be null.
            this.virtualPorts = virtualPorts;
        }

        /// <summary>
        /// Initializes a new instance of the HWModuleInitParameter class.
        /// </summary>
        /// <param name="anaChnlMap">Initialize the analog channel map.</param>
        /// <param name="digChnlMap">Initialize the digital channel map.</param>
        /// <param name="iopChnlMap">Initialize the connector channel map.</param>
        /// <param name="digInMask">Initialize the digital in mask.</param>
        /// <param name="digOutMask">Initialize the digital out mask.</param>
        /// <param name="slotChanNo">Initialize the slot('s) channel number(s).</param>
        /// <param name="genericFlags">Initialize the generic flags.</param>
        /// <param name="diagInfoMask">Initialize the diagnostic information mask.</param>
        /// <param name="virtualPorts">Virtual port assignments.</param>
        public HWModuleInitParameter(uint[] anaChnlMap, uint[] digChnlMap, uint[] iopChnlMap, int digInMask, int digOutMask, int slotChanNo, int genericFlags, int diagInfoMask, IList<KeyValuePair<SignalPosition[], int>> virtualPorts)
            : this(anaChnlMap, digChnlMap, iopChnlMap, digInMask, digOutMask, slotChanNo, genericFlags, diagInfoMask)
        {
            // Runs after the chained single-slot constructor; the list is stored by reference.
            this.virtualPorts = virtualPorts;
        }

        /// <summary>
        /// Gets the analog channel map.
        /// </summary>
        public uint[][] AnaChnlMap
        {
            get
            {
                // The null check is needed because the dictionary passed to the four-argument
                // constructor may be null. A missing key and a key whose ChannelMask is null both
                // read back as null.
                if (this.signalChannelMap != null && this.signalChannelMap.TryGetValue("Analog", out var info))
                {
                    return info.ChannelMask;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the mask for detected errors.
        /// </summary>
        public int DiagInfoMask => this.diagInfoMask;

        /// <summary>
        /// Gets the digital channel map.
        /// </summary>
        public uint[][] DigChnlMap
        {
            get
            {
                if (this.signalChannelMap != null && this.signalChannelMap.TryGetValue("Digital", out var info))
                {
                    return info.ChannelMask;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the digital bit in mask.
        /// </summary>
        public int[] DigInMask
        {
            get
            {
                // InMask is null when the digital entry was created without masks.
                if (this.signalChannelMap != null && this.signalChannelMap.TryGetValue("Digital", out var info))
                {
                    return info.InMask;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the digital bit out mask.
        /// </summary>
        public int[] DigOutMask
        {
            get
            {
                if (this.signalChannelMap != null && this.signalChannelMap.TryGetValue("Digital", out var info))
                {
                    return info.OutMask;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the flags for generic informations.
        /// </summary>
        public int GenericFlags => this.genericFlags;

        /// <summary>
        /// Gets the connector channel map.
        /// </summary>
        public uint[][] IopChnlMap
        {
            get
            {
                if (this.signalChannelMap != null && this.signalChannelMap.TryGetValue("Connector", out var info))
                {
                    return info.ChannelMask;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the channel mask dictionary.
        /// </summary>
        public IDictionary<string, SignalInventoryInformation> SignalChannelMap => this.signalChannelMap;

        /// <summary>
        /// Gets the slot and channel number arrays.
        /// </summary>
        public int[] SlotChanNo => this.slotChanNo;

        /// <summary>
        /// Gets or sets the list of virtual port assignments.
        /// </summary>
        public IList<KeyValuePair<SignalPosition[], int>> VirtualPorts
        {
            get
            {
                return this.virtualPorts;
            }

            set
            {
                this.virtualPorts = value;
            }
        }

        /// <summary>
        /// Check if all dimensions are null.
        /// </summary>
        /// <typeparam name="T">data type of the given array.</typeparam>
        /// <param name="array">array which should be checked.</param>
        /// <returns>The given array if at least one dimension is not null; otherwise null.</returns>
        private static T[][] CheckIfAllDimensionsAreNull<T>(T[][] array)
        {
            // Starts as true so that a null array and an empty array both count as all-null and
            // give back null.
            var allDimensionsAreNull = true;

            if (array != null)
            {
                foreach (var subArray in array)
                {
                    // One non-null row is enough to keep the whole array, so null rows beside it
                    // stay in the result; for example, { null, row } is returned unchanged.
                    if (subArray != null)
                    {
                        allDimensionsAreNull = false;
                    }
                }
            }

            // The array is returned as the same instance, not copied.
            return allDimensionsAreNull ? null : array;
        }
    }

    /// <summary>
    /// Hcs Serialization Attribute for building a topology.
    /// </summary>
    [Serializer("Topology")]
    public class TopologyNodeDeserializer : TopologySerializer
    {
        /// <summary>
        /// The basic header for the serialization of the current HW Config.
        /// The created xml file is used to initialize the module instance server.
        /// </summary>
        /// <param name="topology">topology to serialize.</param>
        /// <param name="filename">file name where the xml has to be saved.</param>
        /// <exception cref="NotSupportedException">Thrown always.</exception>
        public override void Serialize(ITopology topology, string filename)
        {
            // This reader only rebuilds a topology from a file; every call to write one throws.
            throw new NotSupportedException("Serialization is not supported by this component");
        }

        /// <inheritdoc />
        protected override IHardwareObject DeserializeElement(ICoreSerializeNode rootNode)
        {
            // Only a root node named "System" is turned into a topology; any other root name gives
            // null instead of an exception.
            switch (rootNode.Name)
            {
                case "System":
                    return this.DeserializeTopology(rootNode);
                default:
                    return null;
            }
        }
    }
}
