namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Describes information about an identifier descriptor from a VPD page.
    /// </summary>
    public class DescriptorInfo
    {
        /// <summary>
        /// Identifier association property.
        /// </summary>
        public IdentifierAssociation Association;
        /// <summary>
        /// Identifier type property.
        /// </summary>
        public IdentifierType Type;
        /// <summary>
        /// Identifier data property.
        /// </summary>
        public byte[] IdentifierData;
    }
}
