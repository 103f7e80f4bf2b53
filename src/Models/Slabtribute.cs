namespace SlabImporter.Models
{
    /// <summary>
    /// One slab attribute: its definition, its current value and the value it was created with.
    /// </summary>
    public class Slabtribute
    {
        public Slabtribute(SlabtributeDefinition definition, object value)
        {
            Definition = definition;
            InitialValue = value;
            Value = value;
        }

        public SlabtributeDefinition Definition { get; private set; }

        public object InitialValue { get; private set; }

        public object Value { get; set; }

        public override string ToString()
        {
            return Value == null ? string.Empty : Value.ToString();
        }
    }
}
