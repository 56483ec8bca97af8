using System.Diagnostics;

namespace Bridelor
{
    /// <summary>
    /// Dispenser Instruction for a single dispenser, used for creating bins,
    /// for sorting or optimization.
    /// </summary>
    [DebuggerDisplay("ID {ID} = {Value}")]
    public class IDAndValue
    {
        public int ID;
        public double Value;

        public IDAndValue()
        {
        }

        public IDAndValue(int id, double val)
        {
            ID = id;
            Value = val;
        }

        /// <summary>
        /// Field copy of ID and Value; a null source throws NullReferenceException.
        /// </summary>
        public IDAndValue(IDAndValue source)
        {
            ID = source.ID;
            Value = source.Value;
        }
    }

    /// <summary>
    /// Dispenser Instruction for a single dispenser, used for building lists
    /// or locations to dispense.
    /// </summary>
    [DebuggerDisplay("ID {ID} = {Value}  Ex = {Ex}")]
    public class IDAndValueEx : IDAndValue
    {
        /// <summary>
        /// Attached data with no fixed type; callers must cast it back themselves.
        /// </summary>
        public object Ex;

        public IDAndValueEx()
        {
        }

        public IDAndValueEx(int id, double val, object ex) : base(id, val)
        {
            Ex = ex;
        }

        /// <summary>
        /// Lets a plain pair gain attached data while keeping its ID and Value.
        /// </summary>
        public IDAndValueEx(IDAndValue source, object ex) : base(source)
        {
            Ex = ex;
        }

        /// <summary>
        /// Copies ID, Value and the Ex reference; the object Ex points to is shared, not cloned.
        /// </summary>
        public IDAndValueEx(IDAndValueEx source) : base(source)
        {
            Ex = source.Ex;
        }
    }
}
