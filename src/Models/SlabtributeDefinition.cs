/*
 * Describes one slab attribute: its name, its data type, flags for internal, read-only, custom and
 * computed, and an optional database identifier. Only the name can be set from outside, which lets
 * conversions rename an attribute in place while its other settings stay fixed.
 */
using System;

namespace SlabImporter.Models
{
    public class SlabtributeDefinition
    {
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// SlabtributeDefinition type as defined by the database for PropertyTypeDefinitionCategory table.
        /// </summary>
        public enum SlabtributeType
        {
            /// <summary>
            /// Each named type is a distinct bit; All is Int32.MaxValue, which has every one of
            /// these bits set.
            /// </summary>
            Unknown = 0x00,
            TextBlob = 0x01,
            Text32 = 0x02,
            Choice = 0x04,
            Numeric = 0x08,
            Date = 0x10,
            Label = 0x20,
            L = 0x40,
            Boolean = 0x80,
            Hierarchy = 0x100,
            Currency = 0x200,
            All = Int32.MaxValue
        }

        public SlabtributeType Type
        {
            get;
            private set;
        }

        public bool Internal
        {
            get;
            private set;
        }

        public bool ReadOnly
        {
            get;
            private set;
        }

        public bool Custom
        {
            get;
            private set;
        }

        public bool Computed
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the unique identifier of the slabtribute defintion.
        /// </summary>
        public Guid? DefinitionID { get; private set; }
        
        /// <summary>
        /// The name-only form leaves Type as Unknown and every flag false.
        /// </summary>
        public SlabtributeDefinition(string name)
        {
            Name = name;
            DefinitionID = default(Guid?);
        }


        public SlabtributeDefinition(string name, SlabtributeType type, bool internalProperty, bool readOnly, bool custom, bool computed)
        {
            Name = name;
            this.Type = type;
            this.Internal = internalProperty;
            this.ReadOnly = readOnly;
            this.Custom = custom;
            this.DefinitionID = default(Guid?);
            this.Computed = computed;
        }

        /// <summary>
        /// Chains to the six-argument constructor, which sets DefinitionID to null, then overwrites
        /// it with the given identifier.
        /// </summary>
        public SlabtributeDefinition(Guid definitionID, string name, SlabtributeType type, bool internalProperty, bool readOnly, bool custom, bool computed)
            : this(name, type, internalProperty, readOnly, custom, computed)
        {
            DefinitionID = definitionID;
        }

        /// <summary>
        /// Returns just the name, so string formatting shows the attribute by name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

}
