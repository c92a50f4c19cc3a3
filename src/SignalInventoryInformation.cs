namespace torneTec.HostCoreServer.HWSystem.Serialization
{
    /// <summary>
    /// Holds the information about channels of a signal category.
    /// </summary>
    public class SignalInventoryInformation
    {
        /// <summary>
        /// Indicates the channel masks.
        /// </summary>
        private readonly uint[][] channelMask;

        /// <summary>
        /// Indicates data of input masks.
        /// </summary>
        private readonly int[] inMask;

        /// <summary>
        /// Indicates data of output masks.
        /// </summary>
        private readonly int[] outMask;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalInventoryInformation"/> class.
        /// </summary>
        /// <param name="channelMap">the channel map.</param>
        /// <param name="inMask">the input mask.</param>
        /// <param name="outMask">the output mask.</param>
        public SignalInventoryInformation(uint[][] channelMap, int[] inMask, int[] outMask) : this(channelMap)
        {
            // These arrays are stored as given, with no length check against channelMap; they are
            // null when the one-argument constructor is used.
            this.inMask = inMask;
            this.outMask = outMask;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalInventoryInformation"/> class.
        /// </summary>
        /// <param name="channelMap">the channel map.</param>
        public SignalInventoryInformation(uint[][] channelMap)
        {
            // The jagged array is kept by reference and not copied, so changes made by the caller
            // stay visible through ChannelMask. It may be null.
            this.channelMask = channelMap;
        }

        /// <summary>
        /// Gets the channel masks.
        /// </summary>
        public uint[][] ChannelMask => this.channelMask;

        /// <summary>
        /// Gets the input masks.
        /// </summary>
        public int[] InMask => this.inMask;

        /// <summary>
        /// Gets the output masks..
        /// </summary>
        public int[] OutMask => this.outMask;
    }
}
