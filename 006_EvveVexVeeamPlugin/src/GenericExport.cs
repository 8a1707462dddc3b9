namespace EvveVex.VeeamPlugin
{
    /// <summary>
    /// Class containing meta data about a generic export.
    /// </summary>
    internal sealed class GenericExport
    {
        /// <summary>
        /// Gets the target's node WWN (Fibre Channel) or portal address (iSCSI).
        /// </summary>
        public string NodeAddress { get; private set; }

        /// <summary>
        /// Gets the target port's name: its port WWN (Fibre Channel) or IQN (iSCSI).
        /// </summary>
        public string PortName { get; private set; }

        /// <summary>
        /// Gets the exported lun number.
        /// </summary>
        public int LUNNumber { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericExport"/> class.
        /// </summary>
        public GenericExport(string nodeAddress, string portName, int lunNumber)
        {
            // Arguments are stored as passed with no checks, so null strings and zero or negative
            // LUN numbers are kept.
            this.NodeAddress = nodeAddress;
            this.PortName = portName;
            this.LUNNumber = lunNumber;
        }
    }
}
